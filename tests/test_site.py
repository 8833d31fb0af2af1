"""Drives the site started by start.sh, over HTTP, on a database of the tests' own."""
import http.cookiejar, os, re, signal, sqlite3, subprocess, time, urllib.error, urllib.parse, urllib.request
import pytest
from concurrent.futures import ThreadPoolExecutor

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
URL = "http://127.0.0.1:8080/"
DB = "/tmp/sms-test.db"


@pytest.fixture(scope="module", autouse=True)
def site():
    proc = subprocess.Popen([os.path.join(ROOT, "start.sh"), DB], start_new_session=True)
    for _ in range(120):
        try:
            urllib.request.urlopen(URL + "Default.aspx")
            break
        except (urllib.error.URLError, ConnectionError):
            time.sleep(1)
    yield
    os.killpg(proc.pid, signal.SIGTERM)
    proc.wait()


@pytest.fixture(autouse=True)
def sample():
    """Puts the sample data back before each test."""
    with sqlite3.connect(DB) as con:
        for (table,) in con.execute("select name from sqlite_master where type='table'").fetchall():
            con.execute("delete from " + table)
        con.executescript(open(os.path.join(ROOT, "db", "sample.sql")).read())


def db(sql, *args):
    with sqlite3.connect(DB) as con:
        return con.execute(sql, args).fetchall()


class Browser:
    def __init__(self):
        self.cookies = http.cookiejar.CookieJar()
        self.opener = urllib.request.build_opener(urllib.request.HTTPCookieProcessor(self.cookies))
        self.url = self.page = None

    def open(self, path, form=None):
        data = urllib.parse.urlencode(form).encode() if form is not None else None
        with self.opener.open(URL + path, data) as resp:
            self.url, self.page = resp.geturl(), resp.read().decode()
        return self.page

    def post(self, path, **fields):
        hidden = dict(re.findall(r'<input type="hidden" name="([^"]+)" id="[^"]*" value="([^"]*)"', self.page))
        return self.open(path, {**hidden, **fields})

    def sign_in(self, usercode):
        self.open("Default.aspx")
        return self.post("Default.aspx", txtusercode=usercode, btnlogin="Sign in")

    def text(self, id):
        return re.search(r'id="ctl00_%s"[^>]*>(.*?)<' % id, self.page).group(1)

    def links(self, tabs):
        found = re.search(r'<ul id="ctl00_%s"[^>]*>(.*?)</ul>' % tabs, self.page)
        return found and re.findall(r'<a target="_blank" href="([^"]*)">([^<]*)</a>', found.group(1))


def test_guard_sends_a_request_without_college_to_default():
    browser = Browser()
    browser.open("SMSHome.aspx")
    assert browser.url == URL + "Default.aspx"


def test_header_shows_college_name_and_user_colour():
    staff = Browser()
    staff.sign_in("1")
    assert staff.text("lblcolname") == "Sample College of Arts and Science"
    assert 'style="background-color:#3366cc;' in staff.page and "background-color:#3366cc;" in staff.page.split("</style>")[0]
    db("update New_InsSettings set LinkValue='1' where user_code=1")
    common = Browser()
    common.sign_in("1")
    assert common.text("lblcolname") == "Sample Group of Institutions"
    db("update collinfo set com_name='S'")
    common.open("SMSHome.aspx")
    assert common.text("lblcolname") == "Sample College of Arts and Science"
    other = Browser()
    other.sign_in("2")
    assert "background-color:#06d995;" in other.page.split("</style>")[0] and "background-color:#06d995;border-bottom" in other.page


def test_staff_details():
    staff = Browser()
    staff.sign_in("1")
    assert re.findall(r'<img id="ctl00_\w+" src="([^"]*)"', staff.page) == ["Handler/staffphoto.ashx?staff_code=S001"] * 2
    assert [staff.text(id) for id in ("lbslstaffname", "lbldesignation", "lbldept")] == ["Anitha R", "Assistant Professor", "CSE"]
    other = Browser()
    other.sign_in("2")
    assert other.text("lbslstaffname") == "Office Admin"


def test_staff_photo():
    staff = Browser()
    staff.sign_in("1")
    src = re.search(r'<img id="ctl00_img_stfphoto" src="([^"]*)"', staff.page).group(1)
    with staff.opener.open(URL + src) as resp:
        assert resp.headers["Content-Type"].startswith("image/")
        assert resp.read() == db("select photo from StaffPhoto where staff_code='S001'")[0][0]
    with pytest.raises(urllib.error.HTTPError) as missing:
        staff.opener.open(URL + "Handler/staffphoto.ashx?staff_code=S999")
    assert missing.value.code == 404


def test_registration_writes_each_page_once_with_build_table_values():
    db("insert into Security_Rights_Details values ('Old', 'Old', 90002, 'X', 'Old report', 'old.aspx', 'x', 9, 9)")
    browser = Browser()
    browser.sign_in("1")
    browser.open("SMSHome.aspx")
    rows = db("select Rights_Code, ModuleName, HeaderName, ReportId, ReportName, PageName, HelpURL, PagePriority, HeaderPriority"
              " from Security_Rights_Details order by Rights_Code")
    assert rows == [
        (90001, "SMS", "Master", "SMSM02", "Send", "MessageSenderReport.aspx", "HelpPage.Html", 2, 1),
        (90002, "SMS", "Reports", "SMSR01", "SMS Report", "smsreport.aspx", "HelpPage.Html", 3, 3),
        (90003, "SMS", "Master", "SMSM01", "Settings", "SmsSettings.aspx", "HelpPage.Html", 1, 1),
        (90004, "SMS", "Master", "SMSM03", "College & Degree wise Circular", "CollegeWiseDegreeWiseSendCircularMaster.aspx", "HelpPage.Html", 3, 1),
        (90005, "SMS", "Master", "SMSM04", "SMS Group Creation", "SmsGroupCreation.aspx", "HelpPage.Html", 4, 1),
    ]


def test_menus_follow_the_first_group_code():
    db("insert into Security_Rights_Details values ('SMS', 'Chart', 90006, 'SMSC01', 'Group 15 chart', 'chart15.aspx', '', 1, 4)")
    db("insert into Security_Rights_Details values ('SMS', 'Chart', 90007, 'SMSC02', 'Sent chart', 'chart.aspx', '', 1, 4)")
    db("insert into Security_Rights_Details values ('SMS', 'Operation', 90008, 'SMSO01', 'Queue', 'queue.aspx', '', 1, 2)")
    db("insert into security_user_right (group_code, rights_code) values (12, 90007), (12, 90008)")
    browser = Browser()
    browser.sign_in("1")
    assert browser.links("tabs1") == [("SmsSettings.aspx", "Settings"), ("MessageSenderReport.aspx", "Send"),
                                      ("CollegeWiseDegreeWiseSendCircularMaster.aspx", "College &amp; Degree wise Circular"),
                                      ("SmsGroupCreation.aspx", "SMS Group Creation")]
    assert browser.links("tabs2") == [("queue.aspx", "Queue")]
    assert browser.links("tabs3") == [("smsreport.aspx", "SMS Report")]
    assert browser.links("tabs4") == [("chart.aspx", "Sent chart")]


def test_menus_of_a_user_without_group_follow_the_user_code():
    browser = Browser()
    browser.sign_in("2")
    assert browser.links("tabs1") == [("MessageSenderReport.aspx", "Send")]
    assert browser.links("tabs3") == [("smsreport.aspx", "SMS Report")]
    assert "ctl00_OperationList" not in browser.page and "ctl00_ChartList" not in browser.page


def test_sign_out():
    browser = Browser()
    browser.sign_in("1")
    browser.post("SMSHome.aspx", __EVENTTARGET="ctl00$lb2")
    assert browser.url == URL + "Default.aspx" and "txtusercode" in browser.page
    assert db("select count(*) from UserEntry where Entry_Code='1_127.0.0.1' and logout_time is not null") == [(1,)]
    assert ".ASPXAUTH" not in [cookie.name for cookie in browser.cookies]
    browser.open("SMSHome.aspx")
    assert browser.url == URL + "Default.aspx"


def test_users_loading_pages_at_the_same_time_get_one_registration_and_their_own_menus():
    browsers = [(Browser(), user) for user in "12" * 4]

    def together(job):
        with ThreadPoolExecutor(len(browsers)) as pool:
            return list(pool.map(job, browsers))

    def menus(pair):
        browser, user = pair
        seen = set()
        for _ in range(5):
            browser.open("SMSHome.aspx")
            seen.add((user, len(browser.links("tabs1"))))
        return seen
    together(lambda pair: pair[0].sign_in(pair[1]))
    for _ in range(30):
        db("delete from Security_Rights_Details")
        together(lambda pair: pair[0].open("SMSHome.aspx"))
        assert db("select count(*), count(distinct Rights_Code) from Security_Rights_Details") == [(5, 5)]
    assert set().union(*together(menus)) == {("1", 4), ("2", 1)}
