// Stand-in for the client CloudPC.exe: a window that shows that it runs, its
// working folder and the host read from config\client.json there. Built with mcs by stubs/start.
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

static class CloudPC {
    static void Main() {
        string cwd = Environment.CurrentDirectory, host = "(无 config/client.json)";
        string cfg = Path.Combine("config", "client.json");
        if (File.Exists(cfg)) host = Regex.Match(File.ReadAllText(cfg), "\"host\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
        string text = "CloudPC 运行中 " + cwd + " host=" + host;
        Console.WriteLine(text);
        Form f = new Form();
        f.Text = text;
        f.Width = 600;
        Application.Run(f);
    }
}
