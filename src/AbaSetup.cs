/*
 * Downloads a 7z archive over HTTP into a ".part" file that resumes across broken connections,
 * renames it once complete, unpacks it with an embedded 7-Zip, then optionally deletes the archive
 * and adds a desktop shortcut. The form collects the folder and options, and Go starts a
 * background thread running Run, which calls RemoteSize, Download, Extract and Shortcut in that
 * order. The worker reports through Status, Bar and Done, which marshal onto the UI thread with
 * BeginInvoke, or in /quiet mode write to the static log instead. The volatile stop flag is set by
 * Cancel or by closing the form, and the download and extraction loops poll it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Установщик ALL BOSS ARENA: один exe, который сам качает архив с сервера
/// (с докачкой после обрыва связи), распаковывает 7-Zip'ом, проверяет каждый
/// файл по своим проверочным суммам, удаляет архив и создаёт ярлык.
/// </summary>
class AbaSetup : Form
{
    const string ARCH = "ABA_build.7z";          // имя архива на сервере и на диске
    const string GAME_DIR = "ALL BOSS ARENA";    // папка игры после распаковки
    const string GAME_EXE = "ALL BOSS ARENA.exe";
    /// <summary>
    /// Static rather than const so that Main can replace it from the environment before any request
    /// is made.
    /// </summary>
    static string URL = "https://downloads.example/" + ARCH;
    const long UNPACKED = 18600000000L;          // объём распакованной игры

    TextBox dirBox;
    Button browse, go, cancel;
    CheckBox delArch, shortcut;
    ProgressBar bar;
    Label status, detail, space;
    /// <summary>
    /// Volatile because the UI thread writes it while the worker thread reads it inside its loops.
    /// </summary>
    volatile bool stop;
    /// <summary>
    /// Done writes okResult, and Main reads it after Run returns in quiet mode to choose the exit
    /// code.
    /// </summary>
    bool quiet, okResult;
    /// <summary>
    /// Created only in quiet mode, and Status and Done write to it only when quiet is set.
    /// </summary>
    static StreamWriter log;
    Thread worker;

    [STAThread]
    static void Main()
    {
        // Set before any request so that every later HttpWebRequest uses TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        string env = Environment.GetEnvironmentVariable("ABA_SETUP_URL");
        if (!string.IsNullOrEmpty(env)) URL = env;   // для локальной проверки

        // Режим без окна для проверки на «чистой» машине:
        // ABA-Setup.exe /quiet <папка> <файл_журнала>  → код 0 при успехе
        string[] args = Environment.GetCommandLineArgs();
        // Runs Run synchronously on the main thread, with archive deletion on and no shortcut; the
        // form is never shown, so Ui returns early.
        if (args.Length >= 4 && args[1] == "/quiet")
        {
            // AutoFlush keeps each progress line on disk even if the process is killed
            // mid-install.
            log = new StreamWriter(args[3], false) { AutoFlush = true };
            var ui = new AbaSetup();
            ui.quiet = true;
            ui.Run(args[2], true, false);
            log.WriteLine(ui.okResult ? "RESULT OK" : "RESULT FAIL");
            log.Close();
            Environment.Exit(ui.okResult ? 0 : 1);
        }

        Application.EnableVisualStyles();
        if (args.Length >= 3 && args[1] == "/shot")
        {
            // Снимок окна в PNG для визуальной проверки: ABA-Setup.exe /shot out.png
            var form = new AbaSetup();
            form.StartPosition = FormStartPosition.Manual;
            // Far off-screen and fully transparent, so the window is laid out but not seen;
            // DoEvents lets it lay out and paint before DrawToBitmap runs.
            form.Location = new Point(-20000, -20000);
            form.ShowInTaskbar = false;
            form.Opacity = 0;
            form.Show();
            Application.DoEvents();
            using (var bmp = new Bitmap(form.Width, form.Height))
            {
                form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                bmp.Save(args[2]);
            }
            form.Close();
            return;
        }
        Application.Run(new AbaSetup());
    }

    AbaSetup()
    {
        Text = "ALL BOSS ARENA — установка";
        ClientSize = new Size(560, 300);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // If icon extraction fails, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var head = new Label
        {
            Text = "ALL BOSS ARENA ONLINE",
            Font = new Font("Segoe UI", 15f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(16, 12)
        };
        var dirLab = new Label { Text = "Папка установки (нужно ≈30 ГБ свободно: архив 11,9 ГБ + игра 17,3 ГБ):",
                                 AutoSize = true, Location = new Point(16, 56) };
        dirBox = new TextBox { Location = new Point(16, 78), Width = 430, Height = 24, Text = DefaultDir() };
        // Every edit to the path re-evaluates free space immediately.
        dirBox.TextChanged += delegate { ShowSpace(); };
        browse = new Button { Text = "Обзор…", Location = new Point(452, 76), Width = 92, Height = 27 };
        browse.Click += Browse;

        space = new Label { Location = new Point(16, 106), Width = 528, Height = 20 };
        delArch = new CheckBox { Text = "Удалить скачанный архив после установки (освободит 11,9 ГБ)",
                                 Checked = true, Location = new Point(16, 128), Width = 528, Height = 22 };
        shortcut = new CheckBox { Text = "Ярлык на рабочем столе",
                                  Checked = true, Location = new Point(16, 150), Width = 528, Height = 22 };

        // A maximum of 1000 lets Bar map a 0..1 fraction in per-mille steps; download fills 0..0.9
        // and extraction 0.9..1.
        bar = new ProgressBar { Location = new Point(16, 182), Width = 528, Height = 22, Maximum = 1000 };
        status = new Label { Location = new Point(16, 210), Width = 528, Height = 20,
                             Text = "Нажмите «Установить». Если загрузка прервётся — запустите снова, она продолжится." };
        detail = new Label { Location = new Point(16, 230), Width = 528, Height = 20, ForeColor = Color.DimGray };

        go = new Button { Text = "Установить", Location = new Point(332, 258), Width = 110, Height = 30 };
        go.Click += Go;
        cancel = new Button { Text = "Отмена", Location = new Point(450, 258), Width = 94, Height = 30 };
        cancel.Click += delegate
        {
            // While the worker runs, Cancel only raises stop; the worker notices it at its next
            // check and reports through Done.
            if (worker != null && worker.IsAlive) { stop = true; status.Text = "Останавливаю… (скачанное сохранится)"; }
            else Close();
        };

        Controls.AddRange(new Control[] { head, dirLab, dirBox, browse, space, delArch, shortcut,
                                          bar, status, detail, go, cancel });
        FormClosing += delegate
        {
            // Waits at most 3 s for the worker; because it is a background thread, it will not
            // keep the process alive afterwards.
            if (worker != null && worker.IsAlive) { stop = true; worker.Join(3000); }
        };
        ShowSpace();
    }

    static string DefaultDir()
    {
        // Picks the first fixed, ready drive in GetDrives order with more than 32e9 bytes free; a
        // drive whose query throws is skipped.
        foreach (var d in DriveInfo.GetDrives())
            try
            {
                if (d.DriveType == DriveType.Fixed && d.IsReady && d.AvailableFreeSpace > 32000000000L)
                    return Path.Combine(d.RootDirectory.FullName, "Games");
            }
            catch { }
        return @"C:\Games";
    }

    long Free(string dir)
    {
        // Resolves relative paths against the current directory, and the folder need not exist
        // yet; any exception yields -1.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace; }
        catch { return -1; }
    }

    void ShowSpace()
    {
        long f = Free(dirBox.Text);
        space.Text = f < 0 ? "Неверная папка" : string.Format("Свободно на диске: {0:0.0} ГБ", f / 1e9);
        // Red below 30e9 bytes, which matches the figure of about 30 GB in the label above.
        space.ForeColor = (f >= 0 && f < 30000000000L) ? Color.Firebrick : Color.DarkGreen;
    }

    void Browse(object s, EventArgs e)
    {
        using (var d = new FolderBrowserDialog { Description = "Куда установить игру", SelectedPath = dirBox.Text })
            if (d.ShowDialog(this) == DialogResult.OK) dirBox.Text = d.SelectedPath;
    }

    // потокобезопасный вывод в интерфейс (в /quiet режиме — в журнал)
    void Ui(Action a)
    {
        if (quiet) return;
        // BeginInvoke queues the update without blocking the worker; exceptions such as a missing
        // window handle during shutdown are swallowed.
        try { if (!IsDisposed) BeginInvoke(a); } catch { }
    }
    void Status(string s, string d)
    {
        if (quiet) { log.WriteLine(s + " | " + d); return; }
        Ui(delegate { status.Text = s; detail.Text = d ?? ""; });
    }
    /// <summary>
    /// Clamps k*1000 into the bar range; for example, k = 0.45 gives 450.
    /// </summary>
    void Bar(double k) { Ui(delegate { bar.Value = Math.Max(0, Math.Min(1000, (int)(k * 1000))); }); }

    void Go(object s, EventArgs e)
    {
        string root = dirBox.Text.Trim();
        if (root == "") return;
        go.Enabled = browse.Enabled = dirBox.Enabled = false;
        stop = false;
        // The options are copied on the UI thread so the worker never reads controls; stop is
        // reset so that an earlier cancel does not abort this run.
        bool del = delArch.Checked, lnk = shortcut.Checked;
        worker = new Thread(delegate () { Run(root, del, lnk); }) { IsBackground = true };
        worker.Start();
    }

    void Done(bool ok, string msg)
    {
        okResult = ok;
        if (quiet) { log.WriteLine(msg); return; }
        Ui(delegate
        {
            status.Text = msg;
            // Inputs are re-enabled on both outcomes, so a failed run can be retried with the same
            // button.
            go.Enabled = browse.Enabled = dirBox.Enabled = true;
            if (ok)
            {
                go.Text = "Играть";
                // On success, the Go handler is swapped for one that launches the game from the
                // current folder text and closes the form.
                go.Click -= Go;
                go.Click += delegate { Launch(dirBox.Text.Trim()); Close(); };
                cancel.Text = "Закрыть";
            }
        });
    }

    void Run(string root, bool del, bool lnk)
    {
        // Any exception not handled further down becomes a failed Done that carries the exception
        // message.
        try
        {
            Directory.CreateDirectory(root);
            string arch = Path.Combine(root, ARCH);
            string part = arch + ".part";
            // The server size is fetched on every run, so an archive already complete on disk is
            // recognised by an exact length match and not downloaded again.
            long total = RemoteSize();

            if (!File.Exists(arch) || new FileInfo(arch).Length != total)
            {
                // нужно места: весь архив (или остаток его докачки) + распакованная игра
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // For example, total 11.9e9 with 4e9 already in .part needs 7.9e9 + 18.6e9 =
                // 26.5e9 bytes free.
                long need = (total - have) + UNPACKED;
                if (Free(root) < need)
                {
                    Done(false, string.Format("Мало места: нужно ещё {0:0.0} ГБ на диске {1}", need / 1e9, Path.GetPathRoot(root)));
                    return;
                }

                if (!Download(part, total))
                {
                    Done(false, "Загрузка остановлена — запустите установку снова, она продолжится с этого места.");
                    return;
                }
                // The finished .part replaces any leftover archive whose length did not match.
                if (File.Exists(arch)) File.Delete(arch);
                File.Move(part, arch);
            }

            // Bytes already in the game folder from an earlier extraction are subtracted, since
            // 7-Zip overwrites them; for example, 10e9 present lowers the requirement to 8.6e9.
            if (Free(root) < UNPACKED - ExistingGame(root))
            {
                Done(false, "Мало места для распаковки (нужно ≈18,6 ГБ).");
                return;
            }
            // Extract reports its own failures through Done, so Run only returns.
            if (!Extract(arch, root)) return;

            string exe = Path.Combine(root, GAME_DIR, GAME_EXE);
            if (!File.Exists(exe))
            {
                Done(false, "После распаковки не найден " + GAME_EXE);
                return;
            }
            // An error while deleting the archive is ignored, and the install still counts as
            // successful.
            if (del) try { File.Delete(arch); } catch { }
            if (lnk) Shortcut(exe);
            Bar(1);
            Done(true, "Готово! Игра установлена в " + Path.Combine(root, GAME_DIR));
        }
        catch (Exception ex)
        {
            Done(false, "Ошибка: " + ex.Message);
        }
    }

    static long ExistingGame(string root)
    {
        string g = Path.Combine(root, GAME_DIR);
        long x = 0;
        if (!Directory.Exists(g)) return 0;
        // Sums every file size recursively under the game folder.
        foreach (string f in Directory.GetFiles(g, "*", SearchOption.AllDirectories)) x += new FileInfo(f).Length;
        return x;
    }

    static long RemoteSize()
    {
        var r = (HttpWebRequest)WebRequest.Create(URL);
        r.Method = "HEAD"; r.UserAgent = "ABA-Setup/1.0"; r.Timeout = 30000;
        // ContentLength is -1 when the server sends no length header.
        using (var resp = (HttpWebResponse)r.GetResponse()) return resp.ContentLength;
    }

    /// <summary>Качает файл с докачкой: каждый обрыв связи — новая попытка с того места, до которого дошло.</summary>
    bool Download(string part, long total)
    {
        // Counts consecutive failures; each chunk received resets it, so the attempt gives up only
        // after 30 failures in a row with no data.
        int tries = 0;
        while (!stop)
        {
            // The resume offset is re-read from disk on each pass, so bytes written before an
            // exception are kept, and a stream that ends short is resumed on the next pass.
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (total >= 0 && have > total) have = 0;   // архив на сервере сменился — качаем заново (FileMode.Create ниже)
            if (have >= total) return have == total;
            try
            {
                var r = (HttpWebRequest)WebRequest.Create(URL);
                r.UserAgent = "ABA-Setup/1.0";
                r.Timeout = 30000; r.ReadWriteTimeout = 60000;
                // Asks the server for the bytes from offset have to the end.
                if (have > 0) r.AddRange(have);
                using (var resp = (HttpWebResponse)r.GetResponse())
                {
                    // If the server ignores the range and answers 200, the whole body is written
                    // again from zero through FileMode.Create.
                    if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
                        have = 0;   // сервер отдал всё заново
                    using (var src = resp.GetResponseStream())
                    using (var dst = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                                                    FileAccess.Write, FileShare.Read, 1 << 20))
                    {
                        var buf = new byte[1 << 20];
                        var clock = Stopwatch.StartNew();
                        // start records where this connection began, so the speed counts only
                        // bytes from the current request.
                        long start = have, got = have;
                        double lastTick = 0;
                        int k;
                        while (!stop && (k = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            dst.Write(buf, 0, k);
                            got += k;
                            tries = 0;
                            double t = clock.Elapsed.TotalSeconds;
                            // Refreshes the display at most twice a second.
                            if (t - lastTick > 0.5)
                            {
                                lastTick = t;
                                // Dividing by at least 0.1 s avoids huge readings at the start;
                                // for example, 50e6 bytes in 2 s gives 25e6 B/s, and 1e9 bytes
                                // remaining gives an ETA of 40 s.
                                double speed = (got - start) / Math.Max(t, 0.1);
                                double eta = speed > 0 ? (total - got) / speed : 0;
                                Bar(0.9 * got / total);
                                Status(string.Format("Скачивание: {0:0.00} из {1:0.00} ГБ", got / 1e9, total / 1e9),
                                       string.Format("{0:0.0} МБ/с, осталось ≈{1}", speed / 1e6, Eta(eta)));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception caused by stopping ends the loop without a retry message.
                if (stop) break;
                if (++tries > 30)
                {
                    Status("Нет связи с сервером: " + ex.Message, "Запустите установку позже — скачанное сохранится.");
                    return false;
                }
                Status("Связь прервалась, повтор через 5 с…", ex.Message);
                Thread.Sleep(5000);
            }
        }
        return !stop && File.Exists(part) && new FileInfo(part).Length == total;
    }

    static string Eta(double s)
    {
        // For example, 5400 s formats as "1 ч 30 мин" and 125 s as "2 мин 05 с".
        if (s <= 0 || double.IsInfinity(s)) return "—";
        var t = TimeSpan.FromSeconds(s);
        return t.TotalHours >= 1 ? string.Format("{0} ч {1:00} мин", (int)t.TotalHours, t.Minutes)
                                 : string.Format("{0} мин {1:00} с", t.Minutes, t.Seconds);
    }

    /// <summary>7-Zip проверяет CRC каждого файла при распаковке и останавливается на первой ошибке.</summary>
    bool Extract(string arch, string root)
    {
        string tmp = Path.Combine(Path.GetTempPath(), "aba_setup_7z");
        Directory.CreateDirectory(tmp);
        // The embedded 7z.exe and 7z.dll are copied into a fixed temp folder, overwriting any
        // copies there, before each extraction.
        foreach (string f in new[] { "7z.exe", "7z.dll" })
            using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream(f))
            using (var dst = File.Create(Path.Combine(tmp, f)))
                src.CopyTo(dst);

        Status("Распаковка (с проверкой файлов)…", "");
        // -y answers yes to overwrites, -bsp1 sends progress to stdout and -bso0 silences normal
        // output, so stdout carries only progress; the executable is then expected under
        // root\GAME_DIR.
        var si = new ProcessStartInfo(Path.Combine(tmp, "7z.exe"),
            string.Format("x -y -bsp1 -bso0 -o\"{0}\" \"{1}\"", root, arch))
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        var p = Process.Start(si);
        string err = "";
        // Stderr is read asynchronously so that neither pipe can fill and block 7-Zip while stdout
        // is read synchronously.
        p.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { if (e.Data != null) err += e.Data + " "; };
        p.BeginErrorReadLine();

        // 7-Zip пишет проценты через \r в одну строку — читаем посимвольно
        var rx = new Regex(@"(\d+)%");
        var line = new System.Text.StringBuilder();
        int ch;
        while ((ch = p.StandardOutput.Read()) >= 0)
        {
            // Stop is only checked when a character arrives, so a silent 7-Zip delays the kill
            // until it writes again.
            if (stop)
            {
                try { p.Kill(); } catch { }
                Done(false, "Распаковка остановлена — запустите установку снова.");
                return false;
            }
            // Carriage return, newline and backspace (8) all end a segment, because progress
            // rewrites the same console line.
            if (ch == '\r' || ch == '\n' || ch == 8)
            {
                string s = line.ToString();
                var m = rx.Match(s);
                if (m.Success)
                {
                    int pct = int.Parse(m.Groups[1].Value);
                    // Maps 0..100% onto 0.9..1.0; for example, 40% gives 0.94.
                    Bar(0.9 + 0.1 * pct / 100);
                    Status("Распаковка (с проверкой файлов)…", pct + "%");
                }
                line.Length = 0;
            }
            else line.Append((char)ch);
        }
        p.WaitForExit();
        if (p.ExitCode != 0)
        {
            // Only corruption messages delete the archive; other failures, such as a full disk,
            // keep it for the next run.
            if (err.Contains("CRC") || err.Contains("Data Error") || err.Contains("Headers Error"))
            {
                // битый архив: удалим его, чтобы повторный запуск скачал заново
                try { File.Delete(arch); } catch { }
                Done(false, "Архив повреждён — запустите установку снова, он скачается заново.");
            }
            else Done(false, "Ошибка распаковки (код " + p.ExitCode + "): " + err.Trim());
            return false;
        }
        return true;
    }

    /// <summary>
    /// Late-bound COM through a ProgID needs no interop assembly; any failure is ignored and does
    /// not affect the install result.
    /// </summary>
    static void Shortcut(string exe)
    {
        try
        {
            // COM без зависимости от сборки: WScript.Shell
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            string lnk = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "ALL BOSS ARENA.lnk");
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod,
                                       null, shell, new object[] { lnk });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { exe });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc,
                            new object[] { Path.GetDirectoryName(exe) });
            // The ",0" suffix selects the first icon stored in the executable.
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { exe + ",0" });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }
        catch { }
    }

    static void Launch(string root)
    {
        string exe = Path.Combine(root, GAME_DIR, GAME_EXE);
        // Starts the game only if its executable exists, with the game folder as the working
        // directory.
        if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
    }
}
