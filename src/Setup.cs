/*
 * Installs and uninstalls a desktop client from one executable. Main picks uninstall mode from the
 * executable's own name or a switch, relaunches itself elevated when it is not an administrator,
 * then runs the uninstaller, a silent in-process install, or the setup window. Installer.Run is
 * the shared install path: it normalizes the directory, reads the current host from the entry
 * endpoint, downloads the client zip to the temp folder, extracts it with a path-escape check,
 * writes client.json, creates a shortcut and registers an uninstall entry that points at a copy of
 * this executable. The window starts Run on a background thread and receives status and progress
 * through marshalled setters, while silent mode passes a null form so those calls are skipped.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CloudPCSetup {

    /// <summary>
    /// 个人云电脑 安装程序 1.2.0
    ///
    /// 设计原则：装在所选目录下的 Cloud PC 目录里（所选目录本身以 Cloud PC 结尾则直接用它）。
    /// 目录里直接有 CloudPC.exe，有 uninstall.exe。
    /// 卸载 = 直接删掉这个目录 + 删桌面快捷方式 + 删卸载登记。
    /// </summary>
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            // Run copies this executable to uninstall.exe, so that copy enters uninstall mode from
            // its name alone; the switch loop also covers the "/uninstall" argument written into
            // the registry.
            bool uninstMode = Path.GetFileNameWithoutExtension(Application.ExecutablePath)
                .StartsWith("uninstall", StringComparison.OrdinalIgnoreCase);
            foreach (string a in args) {
                // Switches are trimmed and lower-cased first, so " /U" and "/Uninstall" both
                // count.
                string x = a.Trim().ToLowerInvariant();
                if (x == "/uninstall" || x == "-uninstall" || x == "--uninstall" || x == "/remove" || x == "/u") uninstMode = true;
            }

            // 要写进 C:\Program Files → 必须管理员；任何权限问题都在弹窗里看得见
            if (!IsAdmin()) { EnsureElevated(args); }

            // The uninstall check comes before silent parsing, so an uninstall switch wins over
            // /S.
            if (uninstMode) { Uninstaller.Run(); return; }

            // 进程内静默安装（自动化/测试用，不靠 cmd /c start）：/S  或  /S /DIR="D:\xxx"
            string silentDir = null;
            bool silent = false;
            foreach (string a in args) {
                // Unlike the uninstall switches, these are compared case-sensitively, so "/s" is
                // not recognized; only the /DIR= prefix ignores case.
                if (a == "/S" || a == "-S" || a == "/silent") { silent = true; }
                else if (a.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase)) {
                    // A /DIR= argument alone turns on silent mode. Substring(5) drops the
                    // five-character prefix and the surrounding quotes are stripped, so
                    // /DIR="D:\Apps" yields D:\Apps.
                    silent = true; silentDir = a.Substring(5).Trim().Trim('"');
                }
            }
            if (silent) {
                if (string.IsNullOrEmpty(silentDir)) silentDir = Const.DefaultDir;
                // Run normalizes the path again, so "D:\Apps\" ends up as D:\Apps\Cloud PC. The
                // exit code is 0 on success and 1 on failure.
                bool ok = Installer.Run(null, silentDir.TrimEnd('\\'), true);
                Environment.Exit(ok ? 0 : 1);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The window runs the message loop on this STA thread; the install work runs on a
            // separate thread started by OnInstall.
            Application.Run(new SetupForm());
        }

        static bool IsAdmin() {
            try {
                // Any failure while querying the identity counts as not admin, which leads to an
                // elevation attempt.
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            } catch { return false; }
        }

        /// <summary>
        /// When the elevated copy starts, this process exits with 0 at once and does not wait for
        /// it. If the UAC prompt is declined or the start fails, the catch swallows the error and
        /// Main continues unelevated.
        /// </summary>
        static void EnsureElevated(string[] args) {
            if (IsAdmin()) return;
            try {
                // 正确引用：带空格的参数（例如 /DIR="C:\Program Files\Cloud PC"）整体加引号，
                // 别把内部的引号再转义一遍，否则会把 "Cloud PC" 劈成两个参数。
                string line = "";
                foreach (string a in args) {
                    string x = (a ?? "").Trim();
                    if (x.Length == 0) continue;
                    // Arguments reach here with their quotes already removed by the command-line
                    // parser, so /DIR=C:\Program Files\Cloud PC is wrapped whole as
                    // "/DIR=C:\Program Files\Cloud PC" and parses back to one argument.
                    if (x.IndexOf(' ') >= 0) x = "\"" + x + "\"";
                    line = line + (line.Length > 0 ? " " : "") + x;
                }
                ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath, line);
                // The "runas" verb shows the UAC prompt and works only with UseShellExecute set to
                // true.
                psi.Verb = "runas";
                psi.UseShellExecute = true;
                Process.Start(psi);
                Environment.Exit(0);
            } catch {
                // 用户取消 UAC，就这样了
            }
        }
    }

    /// <summary>
    /// Shared names and paths. Folder is the directory name that NormalizeDir appends, and App
    /// names both the .lnk file and the registry DisplayName.
    /// </summary>
    static class Const {
        public const string App = "个人云电脑";
        public const string Folder = "Cloud PC";
        // 客户端更新入口（entry_urls），跳板返回当前可用域名；安装完整固定包从该域名下载
        public const string Entry = "https://entry.example/entry.json";
        // 这个安装包当前对应的客户端版本
        public const string ZipName = "CloudPC-Windows-1.2.0.zip";
        public const string Version = "1.2.0";

        /// <summary>
        /// Already ends with Folder, so NormalizeDir returns it unchanged.
        /// </summary>
        public const string DefaultDir = @"C:\Program Files\Cloud PC";

        /// <summary>
        /// Desktop of the user the process runs as, which may be the elevated account, read again
        /// on each access.
        /// </summary>
        public static string DesktopDir {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
        }
    }

    /// <summary>安装窗口</summary>
    public class SetupForm : Form {
        /// <summary>
        /// These inputs are disabled while an install runs and re-enabled through EnableInputs only
        /// after a failure.
        /// </summary>
        TextBox txtDir;
        Button btnBrowse, btnGo;
        Label lblTip, lblStatus;
        ProgressBar bar;

        public SetupForm() {
            Text = "个人云电脑 安装程序 1.2.0";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(580, 330);
            Font = new Font("Microsoft YaHei UI", 9f);

            lblTip = new Label();
            lblTip.Text = "选择安装目录。安装程序会先从跳板读取当前服务器域名，再从该服务器下载完整客户端，装好后在桌面创建“个人云电脑”快捷方式。";
            lblTip.SetBounds(20, 16, 540, 44);

            Label lblDir = new Label();
            lblDir.Text = "安装到：";
            lblDir.SetBounds(20, 70, 60, 24);

            txtDir = new TextBox();
            txtDir.Text = Const.DefaultDir;
            txtDir.SetBounds(80, 68, 390, 26);

            btnBrowse = new Button();
            btnBrowse.Text = "浏览...";
            btnBrowse.SetBounds(478, 67, 80, 28);
            btnBrowse.Click += (s, e) => {
                using (FolderBrowserDialog fb = new FolderBrowserDialog()) {
                    fb.Description = "选择安装目录";
                    fb.SelectedPath = txtDir.Text;
                    if (fb.ShowDialog(this) == DialogResult.OK) {
                        // The choice is normalized at once, so picking D:\Apps shows D:\Apps\Cloud
                        // PC.
                        txtDir.Text = Installer.NormalizeDir(fb.SelectedPath);
                    }
                }
            };

            bar = new ProgressBar();
            bar.SetBounds(20, 122, 540, 18);
            // The range 0–100 matches the percentages that Download reports.
            bar.Minimum = 0; bar.Maximum = 100;

            lblStatus = new Label();
            lblStatus.Text = "就绪";
            lblStatus.SetBounds(20, 148, 540, 44);

            btnGo = new Button();
            btnGo.Name = "btnGo";
            btnGo.Text = "开始安装";
            btnGo.SetBounds(210, 250, 160, 38);
            btnGo.Click += new EventHandler(OnInstall);

            Controls.AddRange(new Control[] { lblTip, lblDir, txtDir, btnBrowse, bar, lblStatus, btnGo });
        }

        public void SetStatus(string s) {
            // Called from the install thread; BeginInvoke posts the call to the UI thread without
            // blocking the worker. The other two setters follow the same pattern.
            if (InvokeRequired) { BeginInvoke((Action<string>)SetStatus, s); return; }
            lblStatus.Text = s;
        }
        public void SetProgress(int v) {
            if (InvokeRequired) { BeginInvoke((Action<int>)SetProgress, v); return; }
            // Clamped because ProgressBar.Value throws outside Minimum..Maximum.
            bar.Value = Math.Max(0, Math.Min(100, v));
        }
        public void EnableInputs(bool en) {
            if (InvokeRequired) { BeginInvoke((Action<bool>)EnableInputs, en); return; }
            btnGo.Enabled = en;
            btnBrowse.Enabled = en;
            txtDir.Enabled = en;
        }

        void OnInstall(object sender, EventArgs e) {
            string dir = Installer.NormalizeDir(txtDir.Text);
            txtDir.Text = dir;
            // Accepts only drive-letter paths with the colon at index 1, so UNC paths such as
            // \\server\share and relative paths are rejected.
            if (dir.Length < 4 || dir.IndexOf(':') != 1) {
                MessageBox.Show(this, "请填写完整的安装路径，例如 C:\\Program Files\\Cloud PC",
                    "个人云电脑", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // 目录必须支持创建 + 显式可写（Program Files 在管理员下没问题，别的盘不存在就直接报错）
            try {
                // The first two characters give a drive such as "D:"; Directory.Exists fails for a
                // drive that is missing or not ready.
                string drive = dir.Substring(0, 2);
                if (!Directory.Exists(drive)) throw new DirectoryNotFoundException("盘符 " + drive + " 不存在或未就绪");
                Directory.CreateDirectory(dir);
                if (!Directory.Exists(dir)) throw new IOException("目录创建后仍不存在：" + dir);

                // Cloud PC 是专用目录：里面不能有别的数据，装进去的文件都可能被删
                if (Directory.GetFileSystemEntries(dir).Length > 0) {
                    // Only the window refuses a non-empty directory; a silent install extracts
                    // over whatever is already there.
                    MessageBox.Show(this, "目标目录不是空的：\n" + dir + "\n\n请换一个空目录，或先清空该目录再安装。",
                        "个人云电脑", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            } catch (Exception ex) {
                MessageBox.Show(this, "无法创建安装目录：\n" + dir + "\n\n原因：" + ex.Message +
                    "\n\n若路径在 C:\\Program Files 下，请允许程序以管理员身份运行（UAC 弹窗要点“是”）。",
                    "个人云电脑", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The inputs are disabled on the UI thread before the worker starts, so a second click
            // cannot start a parallel install. Because the worker is a background thread, closing
            // the window ends the process even in the middle of a download.
            btnGo.Enabled = false; btnBrowse.Enabled = false; txtDir.Enabled = false;
            new Thread(() => Installer.Run(this, dir, false)) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// 安装流程。
    /// 关键：把临时文件全部写到当前进程的 %TEMP%（带管理员不是问题），
    /// 而不是内层进程的临时目录（之前那里的 Temp 在管理员下可能被重定向，导致找不到压缩包）。
    /// </summary>
    static class Installer {

        /// <summary>
        /// A null form means silent mode, and these wrappers then do nothing.
        /// </summary>
        static void Status(SetupForm f, string s) { if (f != null) f.SetStatus(s); }
        static void Progress(SetupForm f, int v) { if (f != null) f.SetProgress(v); }

        /// <summary>
        /// Appends to a log under the running user's LocalApplicationData. Every error is swallowed
        /// so that logging cannot abort an install.
        /// </summary>
        static void Log(string s) {
            try {
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CloudPC-setup.log");
                File.AppendAllText(p, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + s + "\r\n", new UTF8Encoding(false));
            } catch { }
        }

        /// <summary>
        /// Tries the user desktop and then the common desktop. It returns null on the first
        /// success, otherwise the last error, or a fixed message when both paths are empty. A
        /// failure here is reported but does not fail the install.
        /// </summary>
        static string CreateShortcutSafe(string exe, string dir) {
            string lastErr = null;
            string[] candidates = new string[] {
                Const.DesktopDir,
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
            };
            foreach (string desk in candidates) {
                if (string.IsNullOrEmpty(desk)) continue;
                string lnk = Path.Combine(desk, Const.App + ".lnk");
                try {
                    Shortcut.Create(lnk, exe, dir, "个人云电脑");
                    // Save can return without error and still produce no file, so the file's
                    // existence is checked before success is declared.
                    if (File.Exists(lnk)) { Log("shortcut ok: " + lnk); return null; }
                    lastErr = "未生成文件：" + lnk; Log("shortcut missing: " + lnk);
                } catch (Exception se) { lastErr = se.Message; Log("shortcut error at " + lnk + " : " + se.Message); }
            }
            return lastErr ?? "没有可用的桌面目录";
        }

        /// <summary>
        /// 防御性加固：万一压缩包顶层多包了一层（比如 Cloud PC\Cloud PC\），
        /// 把内层那一层提到安装根目录，保证最终结构是 dir\CloudPC.exe。
        /// </summary>
        static void FlattenNested(string dir) {
            // Acts only when the root lacks CloudPC.exe and dir\Cloud PC has it. It then moves
            // every entry up one level and deletes the emptied inner folder on a best-effort
            // basis.
            if (File.Exists(Path.Combine(dir, "CloudPC.exe"))) return;   // 根目录本来就是对的
            string inner = Path.Combine(dir, Const.Folder);              // dir\Cloud PC
            if (!File.Exists(Path.Combine(inner, "CloudPC.exe"))) return; // 没有多包，啥也不做
            foreach (string p in Directory.GetFileSystemEntries(inner)) {
                string target = Path.Combine(dir, Path.GetFileName(p));
                if (Directory.Exists(p)) {
                    // Directory.Move and File.Move fail when the target exists, so the root copy
                    // is deleted first and the inner version replaces it.
                    if (Directory.Exists(target)) Directory.Delete(target, true);
                    Directory.Move(p, target);
                }
                else {
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(p, target);
                }
            }
            try { Directory.Delete(inner, true); } catch { }
        }

        /// <summary>所填目录不以 Cloud PC 结尾时，在其下追加 Cloud PC 子目录</summary>
        public static string NormalizeDir(string input) {
            // Examples: "D:\Apps\" becomes "D:\Apps\Cloud PC"; "C:\Program Files\Cloud PC\" only
            // loses the slash; "C:\" trims to "C:" and becomes "C:\Cloud PC". The suffix test
            // ignores case, so "d:\cloud pc" is kept as typed.
            string d = (input ?? "").Trim().Trim('"');
            string t = d.TrimEnd('\\', '/');
            // Only empty or one-character input is replaced; a bare "C:" has length 2 and passes.
            if (t.Length < 2) t = Const.DefaultDir; // 防止只剩个盘符
            if (!t.EndsWith(Const.Folder, StringComparison.OrdinalIgnoreCase)) t += "\\" + Const.Folder;
            return t;
        }

        public static bool Run(SetupForm form, string dir, bool silent) {
            try {
                // Normalizing twice gives the same result, because the output already ends with
                // Folder.
                dir = NormalizeDir(dir);
                Log("install start dir=" + dir + " silent=" + silent);
                Status(form, "安装目录：" + dir);
                try { Directory.CreateDirectory(dir); }
                catch (Exception ex) { throw new Exception("无法创建安装目录 " + dir + "：" + ex.Message); }

                // 服务器域名不固定：入口 entry.json 每次返回当前可用域名
                Status(form, "正在从跳板读取服务器域名...");
                string host = ReadHost();
                // ReadHost returns "" after three failed attempts.
                if (host.Length == 0)
                    throw new Exception("跳板没有返回可用域名，请稍后重试。");

                Status(form, "服务器：" + host + "，正在下载客户端...");
                Log("host=" + host);

                // 压缩包下载到当前进程的 %TEMP%
                string zipPath = Path.Combine(Path.GetTempPath(), Const.ZipName);
                // The zip goes to this process's temp path under a fixed name and is overwritten
                // on each run.
                string url = "https://" + host + "/client/dl/" + Const.ZipName;
                Download(url, zipPath, form);
                Log("zip downloaded " + new FileInfo(zipPath).Length + " bytes");

                Status(form, "正在解压...");
                Directory.CreateDirectory(dir);
                // 逐个解压并覆盖旧文件（静默安装可以装在已有的安装上）；条目不能跳出安装目录
                using (ZipArchive zip = ZipFile.OpenRead(zipPath)) {
                    // The trailing separator keeps a sibling such as "D:\Cloud PC2" from passing
                    // the prefix test for "D:\Cloud PC".
                    string root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
                    foreach (ZipArchiveEntry en in zip.Entries) {
                        // GetFullPath resolves "..", so an entry like "..\x.dll" lands outside the
                        // root and extraction stops at that entry; entries before it are already
                        // written.
                        string p = Path.GetFullPath(Path.Combine(dir, en.FullName));
                        if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("压缩包条目越出安装目录：" + en.FullName);
                        // An entry with an empty Name is a directory entry (its name ends in a
                        // slash), so only the folder is created.
                        if (en.Name.Length == 0) { Directory.CreateDirectory(p); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(p));
                        // Overwrite is true, so files of an existing installation are replaced.
                        en.ExtractToFile(p, true);
                    }
                }

                // 加固：万一压缩包顶层多包了一层（Cloud PC\Cloud PC\CloudPC.exe），拍平到安装根目录
                FlattenNested(dir);

                // 以安装根目录为准
                string exe = Path.Combine(dir, "CloudPC.exe");
                // Checked after flattening, because before that the exe may sit one level deeper.
                if (!File.Exists(exe)) throw new Exception("解压完成但安装根目录里没有 CloudPC.exe：" + dir);
                Log("extracted ok, exe present");

                Status(form, "正在写入配置...");
                // The host read from the entry endpoint goes into the JSON text exactly as read.
                // This same text is written to config\client.json and, when the package has an
                // _internal\config folder, there as well.
                string cfg = "{\"host\":\"" + host + "\",\"vnc_password\":\"<vnc-password>\","
                           + "\"entry_urls\":[\"" + Const.Entry + "\"]}";
                string cfgDir = Path.Combine(dir, "config");
                Directory.CreateDirectory(cfgDir);
                File.WriteAllText(Path.Combine(cfgDir, "client.json"), cfg, new UTF8Encoding(false));
                string inner = Path.Combine(dir, "_internal", "config");
                if (Directory.Exists(inner)) File.WriteAllText(Path.Combine(inner, "client.json"), cfg, new UTF8Encoding(false));

                Status(form, "正在创建桌面快捷方式...");
                string scErr = CreateShortcutSafe(exe, dir);
                if (scErr != null) Status(form, "已安装，但桌面快捷方式创建失败：" + scErr);

                Status(form, "正在注册卸载信息...");
                // 卸载器复制到同一个目录里（自删除不需要外部借口）
                string uninst = Path.Combine(dir, "uninstall.exe");
                // The running executable is copied whatever its own name is; the copy's
                // "uninstall" name is what switches it into uninstall mode later.
                File.Copy(Application.ExecutablePath, uninst, true);
                // Registry.Write never throws: if HKLM fails it falls back to HKCU.
                Registry.Write(dir, exe, uninst);
                Log("uninstall.exe + registry ok");

                // The temp zip is deleted only on success; after a failure it stays in temp.
                try { File.Delete(zipPath); } catch { }

                Progress(form, 100);
                // The final status repeats any shortcut error, because later status messages
                // replaced the earlier one.
                Status(form, scErr != null ? "已安装，但桌面快捷方式创建失败：" + scErr : "安装完成。");

                // A silent install returns here, before any dialog, since form is null.
                if (silent) return true;

                // 弹窗和关窗都回到界面线程做
                form.Invoke((Action)(() => {
                    // Invoke blocks the worker until the dialog is answered. form.Close then ends
                    // Application.Run, and with it the process.
                    if (MessageBox.Show(form, "安装完成，是否立即启动“个人云电脑”？", "个人云电脑",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
                        // 不等进程、不分离：直接起 CloudPC.exe，工作目录设成安装根目录
                        ProcessStartInfo run = new ProcessStartInfo(exe);
                        run.WorkingDirectory = dir;
                        Process.Start(run);
                    }
                    form.Close();
                }));
                return true;
            } catch (Exception ex) {
                // The status update does nothing in silent mode. With a window, the error dialog
                // is shown on the UI thread and the inputs are re-enabled so the user can pick
                // another directory and retry.
                Status(form, "安装失败：" + ex.Message);
                if (form != null) {
                    form.Invoke((Action)(() => MessageBox.Show(form, "安装失败：" + ex.Message, "个人云电脑",
                        MessageBoxButtons.OK, MessageBoxIcon.Error)));
                    form.EnableInputs(true);
                }
                return false;
            }
        }

        /// <summary>从跳板读取当前可用域名</summary>
        static string ReadHost() {
            // Sets TLS 1.2 for the whole process, before the first request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Three attempts with a 1.5 s pause after each failure, including the last, so a total
            // outage costs about 4.5 s plus request time.
            for (int attempt = 0; attempt < 3; attempt++) {
                try {
                    using (WebClient wc = new WebClient()) {
                        wc.Encoding = Encoding.UTF8;
                        wc.Headers["User-Agent"] = "CloudPC-Setup/1.2";
                        string body = wc.DownloadString(Const.Entry);
                        // Takes the first "host" string value by regex instead of JSON parsing. An
                        // empty value does not match [^"]+ and counts as a failed attempt.
                        Match m = Regex.Match(body, "\"host\"\\s*:\\s*\"([^\"]+)\"");
                        if (m.Success && m.Groups[1].Value.Length > 0) return m.Groups[1].Value;
                    }
                } catch { }
                Thread.Sleep(1500);
            }
            return "";
        }

        static void Download(string url, string path, SetupForm form) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Exception last = null;
            // Three attempts with a 2 s pause after each failure. Each retry starts the file from
            // zero because FileMode.Create truncates it.
            for (int i = 0; i < 3; i++) {
                try {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.UserAgent = "CloudPC-Setup/1.2";
                    // 30 s to get the response, then 120 s allowed for each read of the body.
                    req.Timeout = 30000;
                    req.ReadWriteTimeout = 120000;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                        using (Stream rs = resp.GetResponseStream()) {
                            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write)) {
                                long total = resp.ContentLength, read = 0;
                                byte[] buf = new byte[8192]; int n;
                                while ((n = rs.Read(buf, 0, buf.Length)) > 0) {
                                    fs.Write(buf, 0, n);
                                    read += n;
                                    // Progress is reported only when the server sends
                                    // Content-Length: 4,000,000 of 10,000,000 bytes gives 40.
                                    // Because read is a long, read * 100 does not overflow for
                                    // large files.
                                    if (total > 0) Progress(form, (int)(read * 100 / total));
                                }
                            }
                        }
                    }
                    return;
                } catch (Exception ex) { last = ex; Thread.Sleep(2000); }
            }
            // Only the message of the last failed attempt is kept.
            throw new Exception("下载客户端失败：" + (last == null ? "未知错误" : last.Message));
        }
    }

    static class Shortcut {
        public static void Create(string lnkPath, string target, string workDir, string desc) {
            // Uses the WScript.Shell COM object through late binding; each property is set by
            // reflection, and Save writes the .lnk. IconLocation ",0" selects the first icon in
            // the exe.
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            object sc = shell.GetType().InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
            Type t = sc.GetType();
            t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
            t.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { workDir });
            t.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
            t.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { desc });
            t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
        }
    }

    /// <summary>卸载登记：写哪个目录，就从哪个目录按哪个程序卸载</summary>
    static class Registry {
        /// <summary>
        /// The same subkey path is used under both HKLM and HKCU.
        /// </summary>
        const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\CloudPC";

        public static void Write(string dir, string exe, string uninst) {
            try {
                // Writing to HKLM needs admin rights. On any exception the code falls back to HKCU
                // with fewer values, and errors there are ignored.
                using (RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Key)) {
                    rk.SetValue("DisplayName", Const.App);
                    rk.SetValue("DisplayVersion", Const.Version);
                    rk.SetValue("Publisher", "Example Publisher");
                    rk.SetValue("InstallLocation", dir);
                    rk.SetValue("DisplayIcon", exe);
                    // The path is quoted so the space in "Cloud PC" survives, and /uninstall is a
                    // switch that Main recognizes.
                    rk.SetValue("UninstallString", "\"" + uninst + "\" /uninstall");
                    rk.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    rk.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            } catch {
                try {
                    using (RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key)) {
                        rk.SetValue("DisplayName", Const.App);
                        rk.SetValue("DisplayVersion", Const.Version);
                        rk.SetValue("InstallLocation", dir);
                        rk.SetValue("DisplayIcon", exe);
                        rk.SetValue("UninstallString", "\"" + uninst + "\" /uninstall");
                    }
                } catch { }
            }
        }

        public static void Remove() {
            // Clears both hives; a missing key does not throw, because of the false argument.
            try { Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(Key, false); } catch { }
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(Key, false); } catch { }
        }
    }

    /// <summary>
    /// 卸载：就是删掉安装目录本身。
    /// 自删除时必须让自己先退出、再删整个目录——借一个退出后才启动的 cmd 去做。
    /// </summary>
    static class Uninstaller {
        public static void Run() {
            // The directory holding the running exe is the one that gets deleted.
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            // 只卸载安装目录：从下载目录等别处运行时不删任何东西
            if (!File.Exists(Path.Combine(dir, "CloudPC.exe"))) {
                MessageBox.Show("这里不是“个人云电脑”的安装目录：" + dir + "\n\n请运行安装目录里的 uninstall.exe 卸载。",
                    "个人云电脑 卸载", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult r = MessageBox.Show(
                "确定要卸载“个人云电脑”吗？\n\n安装目录：" + dir +
                "\n\n卸载会删除程序文件、桌面快捷方式和系统卸载登记，不会动你的其他文件。",
                "个人云电脑 卸载", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            // The default button is No, so pressing Enter cancels.
            if (r != DialogResult.Yes) return;

            // 先杀掉正在跑的客户端
            try {
                // Kills every process named CloudPC, whatever its path, and waits up to 1.5 s for
                // each to exit.
                foreach (Process p in Process.GetProcessesByName("CloudPC")) {
                    try { p.Kill(); p.WaitForExit(1500); } catch { }
                }
            } catch { }

            // 桌面快捷方式
            foreach (string desk in new string[] {
                Const.DesktopDir,
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) }) {
                // File.Delete does not throw for a missing file; any other error is swallowed.
                try { File.Delete(Path.Combine(desk, Const.App + ".lnk")); } catch { }
            }

            // 注册表
            Registry.Remove();

            // 顺手清掉 Local AppData 下的 CloudPC 目录
            try {
                string ad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CloudPC");
                if (Directory.Exists(ad)) Directory.Delete(ad, true);
            } catch { }

            // 延迟删除整个安装目录（本进程马上退出，2 秒后后台清理）
            string cmd = "/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + dir + "\"";
            try {
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", cmd);
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                Process.Start(psi);
            } catch {
                // At this point the shortcuts and registry entries are already gone, and only the
                // files remain.
                MessageBox.Show("无法启动删除进程，请手动删除目录：" + dir, "个人云电脑",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
