# Stand-in for SQL Server, which can't be had on these machines: it speaks just enough TDS 7.4 for
# Mono's System.Data.SqlClient and runs the statements on SQLite.
# Usage: python3 stubs/sqlserver.py PORT DBFILE [SQLFILE...]
import re, socketserver, sqlite3, struct, sys

TOKEN = re.compile(r"'(?:[^']|'')*'|\w+|\S")
STARTS = ("select", "insert", "update", "delete", "if", "else")
COLLATION = b"\x09\x04\xd0\x00\x34"


def split(sql):
    """Cuts a batch at each top-level select, insert, update, delete, IF and ELSE."""
    parts, depth, start = [], 0, 0
    for m in TOKEN.finditer(sql):
        word = m.group().lower()
        depth += (word == "(") - (word == ")")
        if depth == 0 and word in STARTS and sql[start:m.start()].strip():
            parts.append(sql[start:m.start()].strip())
            start = m.start()
    return parts + [sql[start:].strip()] if sql[start:].strip() else parts


def run(db, sql, params):
    """Runs a batch; yields (columns, rows, count) per statement. IF EXISTS runs one branch."""
    parts, i = split(sql), 0
    while i < len(parts):
        part, i = parts[i], i + 1
        if part.split()[0].lower() == "if":
            branch, other, i = parts[i], None, i + 1
            if i < len(parts) and parts[i].lower() == "else":
                other, i = parts[i + 1], i + 2
            part = branch if db.execute("select " + part[2:], params).fetchone()[0] else other
            if part is None:
                continue
        cur = db.execute(part, params)
        rows = cur.fetchall()
        yield cur.description, rows, len(rows) if cur.description else cur.rowcount


def text(s, size=1):
    return len(s).to_bytes(size, "little") + s.encode("utf-16le")


def done(status, count=0, more=False):
    return struct.pack("<BHHQ", 0xFD, status | (0x01 if more else 0), 0, count)


def results(db, sql, params):
    out = b""
    try:
        for cols, rows, count in run(db, sql, params):
            if cols:
                binary = [any(isinstance(r[c], bytes) for r in rows) for c in range(len(cols))]
                out += struct.pack("<BH", 0x81, len(cols))
                for col, b in zip(cols, binary):
                    out += struct.pack("<IHBH", 0, 1, 0xA5 if b else 0xE7, 8000) + (b"" if b else COLLATION)
                    out += text(col[0])
                for row in rows:
                    out += b"\xd1"
                    for v, b in zip(row, binary):
                        v = v if v is None or b else str(v).encode("utf-16le")
                        out += b"\xff\xff" if v is None else struct.pack("<H", len(v)) + v
            out += done(0x10, count, more=True)
    except sqlite3.Error as e:
        body = struct.pack("<IBB", 50000, 1, 16) + text(str(e), 2) + text("stub") + text("") + struct.pack("<I", 1)
        return out + struct.pack("<BH", 0xAA, len(body)) + body + done(0x02)
    return out[:-13] + done(0x10, count) if out else done(0)


def rpc(data):
    """Reads sp_executesql's parameters: the SQL text, the declarations, then the named values."""
    p, values = struct.unpack_from("<I", data)[0] + 6, []
    while p < len(data):
        n = data[p]
        name, p = data[p + 1:p + 1 + 2 * n].decode("utf-16le"), p + 2 + 2 * n
        kind, p = data[p], p + 1
        if kind == 0xE7:
            size = struct.unpack_from("<H", data, p + 7)[0]
            p += 9
            value = None if size == 0xFFFF else data[p:p + size].decode("utf-16le")
        else:
            size, p = data[p + 1], p + 2
            value = int.from_bytes(data[p:p + size], "little", signed=True) if size else None
        p += size % 0xFFFF
        values.append((name, value))
    return values[0][1], {name[1:]: value for name, value in values[2:]}


class Session(socketserver.BaseRequestHandler):
    def read(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def send(self, payload):
        step = self.size - 8
        for at in range(0, max(len(payload), 1), step):
            last = at + step >= len(payload)
            chunk = payload[at:at + step]
            self.request.sendall(struct.pack(">BBHHBB", 4, last, len(chunk) + 8, 0, 1, 0) + chunk)

    def handle(self):
        db, self.size = sqlite3.connect(sys.argv[2], isolation_level=None, timeout=10), 4096
        try:
            while True:
                data, status = b"", 0
                while not status & 1:
                    kind, status, length = struct.unpack(">BBH", self.read(4))
                    data += self.read(length - 4)[4:]
                if kind == 0x12:
                    self.send(b"\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff\x0f\x00\x00\x00\x00\x00\x02")
                elif kind == 0x10:
                    self.size = struct.unpack_from("<I", data, 8)[0]
                    ack = b"\x01\x74\x00\x00\x04" + text("stub") + b"\x0f\x00\x00\x00"
                    self.send(struct.pack("<BH", 0xAD, len(ack)) + ack
                              + b"\xe3\x08\x00\x07\x05" + COLLATION + b"\x00" + done(0))
                elif kind == 0x01:
                    self.send(results(db, data[struct.unpack_from("<I", data)[0]:].decode("utf-16le"), {}))
                elif kind == 0x03:
                    self.send(results(db, *rpc(data)))
        except (EOFError, ConnectionError):
            db.close()


if __name__ == "__main__":
    with sqlite3.connect(sys.argv[2]) as db:
        for path in sys.argv[3:]:
            db.executescript(open(path).read())
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(("127.0.0.1", int(sys.argv[1])), Session).serve_forever()
