#!/usr/bin/env python3
# Runs the built CloudPCSetup.exe through stubs/start against the stand-ins, as a user
# would, each test in its own temporary folder; ends with "N passed, N failed".
import os, shutil, subprocess, sys, tempfile, time, traceback

REPO = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
STUBS = os.path.join(REPO, "stubs")
REG = "/etc/mono/registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/cloudpc"
SLASH_DRIVE = "/:/Cloud PC"          # the GUI path that Mono's launch can find
env = dict(os.environ, DISPLAY=":99")


def sh(*args, **kw):
    return subprocess.run(list(args), env=env, capture_output=True, text=True, **kw)


def server(host, folder=None):
    sh("pkill", "-f", "stubs/server.py")
    time.sleep(0.3)
    args = [os.path.join(STUBS, "server.py"), host] + ([folder] if folder else [])
    subprocess.Popen(args, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    wait(lambda: sh("bash", "-c", "exec 3<>/dev/tcp/127.0.0.1/443").returncode == 0, 15)


def wait(cond, secs=30):
    end = time.time() + secs
    while time.time() < end:
        r = cond()
        if r:
            return r
        time.sleep(0.3)
    raise AssertionError("timed out waiting")


def windows():
    ids = sh("xdotool", "search", "--onlyvisible", "--name", ".").stdout.split()
    return {sh("xdotool", "getwindowname", w).stdout.strip(): w for w in ids}


def click(name, secs=30):
    w = wait(lambda: windows().get(name), secs)
    sh("xdotool", "mousemove", "--window", w, "5", "5", "click", "1")
    time.sleep(0.5)


def type_dir(text):
    box = wait(lambda: next((w for n, w in windows().items() if "Cloud PC" in n), None))
    sh("xdotool", "mousemove", "--window", box, "50", "10", "click", "1", "key", "ctrl+a")
    sh("xdotool", "type", "--delay", "20", text)


class Run:
    """A temporary folder with its own drive stand-in C:, where stubs/start runs."""
    def __init__(self):
        self.dir = tempfile.mkdtemp()
        os.makedirs(os.path.join(self.dir, "tmp"))
        self.env = dict(env, CLOUDPC_RUN=self.dir, TMPDIR=os.path.join(self.dir, "tmp"))
        self.client = os.path.join(self.dir, "client")

    def path(self, *p):
        return os.path.join(self.dir, *p)

    def start(self, *args, **kw):
        return subprocess.Popen([os.path.join(STUBS, "start")] + list(args), env=dict(self.env, **kw),
                                stdout=subprocess.PIPE, stderr=subprocess.STDOUT, text=True)

    def silent(self, *args):
        p = self.start("/S", *args)
        p.communicate(timeout=120)
        return p.returncode


def check_installed(d, temp=None, location=None):
    assert os.path.isfile(os.path.join(d, "CloudPC.exe")), d
    assert os.path.isfile(os.path.join(d, "uninstall.exe"))
    for cfg in ("config", "_internal/config"):
        with open(os.path.join(d, cfg, "client.json")) as f:
            assert '"host":"localhost"' in f.read()
    with open(os.path.join(REG, "values.xml")) as f:
        assert (location or d) in f.read()
    if temp:
        assert os.listdir(temp) == [], "zip left in temp"


def test_gui_install():
    r = Run()
    server("localhost", r.client)
    p = r.start()
    type_dir(r"C:\Apps")
    click("开始安装")
    click("No", 60)
    assert p.wait(15) == 0
    check_installed(r.path(r"C:\Apps\Cloud PC"), r.path("tmp"), r"C:\Apps\Cloud PC")
    shutil.rmtree(SLASH_DRIVE, ignore_errors=True)
    p = r.start()
    type_dir(SLASH_DRIVE)
    click("开始安装")
    click("Yes", 60)
    wait(lambda: "CloudPC 运行中 %s host=localhost" % SLASH_DRIVE in windows())
    check_installed(SLASH_DRIVE)
    assert p.wait(15) == 0


def test_gui_path_checks():
    r = Run()
    server("localhost", r.client)
    full = r.path(r"C:\Full\Cloud PC")
    os.makedirs(full)
    open(os.path.join(full, "mine.txt"), "w").close()
    p = r.start()
    for text in ("abc", r"Q:\x", r"C:\Full"):
        type_dir(text)
        click("开始安装")
        wait(lambda: "个人云电脑" in windows())
        click("OK")
    assert not os.path.exists(REG)
    assert os.listdir(full) == ["mine.txt"]
    assert not os.path.exists(r.path(r"Q:\x\Cloud PC"))
    p.kill()


def test_browse():
    r = Run()
    server("localhost", r.client)
    home = "/:/home"          # the dialog's "Personal" is $HOME
    shutil.rmtree(home, ignore_errors=True)
    os.makedirs(home)
    p = r.start(HOME=home)
    click("浏览...")
    dlg = wait(lambda: windows().get("Browse For Folder"))
    time.sleep(1)             # the tree fills after the dialog shows
    sh("xdotool", "mousemove", "--window", dlg, "100", "86", "click", "1")   # Personal
    click("OK")
    click("开始安装")          # first makes the folder that the box holds
    wait(lambda: os.path.isdir(home + r"\Cloud PC"))
    p.kill()
    shutil.rmtree(home)


def test_silent_install():
    r = Run()
    server("localhost", r.client)
    for i in range(2):        # again over the first install
        assert r.silent("/DIR=" + r.path("apps")) == 0
        check_installed(r.path(r"apps\Cloud PC"), r.path("tmp"))


def test_uninstall():
    r = Run()
    server("localhost", r.client)
    d = r.path("Cloud PC")
    assert r.silent("/DIR=" + d) == 0
    for answer in ("No", "Yes"):
        p = r.start(os.path.join(d, "uninstall.exe"))
        wait(lambda: "个人云电脑 卸载" in windows())
        click(answer)
        assert p.wait(15) == 0
        assert os.path.exists(REG) == (answer == "No")
        assert os.path.isfile(os.path.join(d, "CloudPC.exe"))
    wait(lambda: not os.path.exists(d), 10)
    dl = r.path("dl")         # the setup program where it was downloaded: no install there
    os.makedirs(dl)
    shutil.copy(os.path.join(REPO, "src/bin/Release/net48/CloudPCSetup.exe"), dl)
    open(os.path.join(dl, "mine.txt"), "w").close()
    p = r.start(os.path.join(dl, "CloudPCSetup.exe"), "/uninstall")
    click("OK")
    assert p.wait(15) == 0
    time.sleep(3)
    assert sorted(os.listdir(dl)) == ["CloudPCSetup.exe", "mine.txt"]


def test_nested_zip_is_flattened():
    r = Run()
    pkg = r.path("pkg")
    os.makedirs(pkg + "/Cloud PC/_internal/config")
    open(pkg + "/Cloud PC/CloudPC.exe", "w").close()
    server("localhost", pkg)
    d = r.path("Cloud PC")
    assert r.silent("/DIR=" + d) == 0
    check_installed(d)
    assert not os.path.exists(os.path.join(d, "Cloud PC"))


def test_install_failures_exit_1():
    r = Run()
    pkg = r.path("pkg")
    os.makedirs(pkg)
    open(pkg + "/readme.txt", "w").close()
    for host, folder in (("localhost", pkg), ("", None), ("localhost", None)):  # no CloudPC.exe, no host, nothing served
        server(host, folder)
        assert r.silent("/DIR=" + r.path("Cloud PC")) == 1, (host, folder)
        assert not os.path.exists(REG)


def test_failed_gui_install_gives_inputs_back():
    r = Run()
    server("")
    p = r.start()
    type_dir(r"C:\Apps")
    for i in range(2):
        click("开始安装")
        wait(lambda: "安装失败：跳板没有返回可用域名，请稍后重试。" in windows())
        click("OK")
    p.kill()


def main():
    if sh("pgrep", "-f", "Xvfb :99").returncode != 0:
        subprocess.Popen(["Xvfb", ":99", "-screen", "0", "1024x768x24"], stderr=subprocess.DEVNULL)
        time.sleep(1)
    os.makedirs(SLASH_DRIVE.rsplit("/", 1)[0], exist_ok=True)
    passed = failed = 0
    for name, fn in [(n, f) for n, f in globals().items() if n.startswith("test_")]:
        shutil.rmtree(REG, ignore_errors=True)
        try:
            fn()
            passed += 1
            print("ok", name, flush=True)
        except Exception:
            failed += 1
            print("FAIL", name, flush=True)
            traceback.print_exc()
        sh("pkill", "-f", "CloudPC")
        sh("pkill", "-f", "stubs/server.py")
    shutil.rmtree(SLASH_DRIVE, ignore_errors=True)
    shutil.rmtree(REG, ignore_errors=True)
    print("%d passed, %d failed" % (passed, failed))
    sys.exit(1 if failed else 0)


main()
