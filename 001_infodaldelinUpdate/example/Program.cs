using System;
using System.Drawing;
using System.Windows.Forms;
using info.daldelin.Update;

namespace UpdateExample {
    // A host program's part: it describes itself in UpdateData, checks when its window opens,
    // offers a manual check and the automatic-check switch, and cleans up when it closes.
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            if (args.Length != 2) {
                Console.Error.WriteLine("usage: UpdateExample.exe <notice URL> <home page>");
                return 2;
            }
            Update update = new Update(new UpdateData {
                AppName = "Update Example",
                URL = args[0],
                HomePage = args[1],
                RegistryKey = @"Software\info.daldelin.Update.Example",
                Version = 1, Revision = 0, Release = 0, Build = 0,
            });

            Form main = new Form { Text = "Update Example 1.0.0.0", ClientSize = new Size(300, 88) };
            Button btCheck = new Button { Text = "Check for updates", Location = new Point(12, 12), Size = new Size(276, 28) };
            // Checked is set in the initializer before the CheckedChanged handler is attached, so
            // showing the stored setting does not call Enable.
            CheckBox cbAuto = new CheckBox { Text = "Check automatically at start", Location = new Point(12, 52), Size = new Size(276, 24), Checked = update.IsEnabled() };
            btCheck.Click += (s, e) => update.CheckUpdate(Update.Flags.Manual);
            cbAuto.CheckedChanged += (s, e) => update.Enable(cbAuto.Checked);
            main.Controls.Add(btCheck);
            main.Controls.Add(cbAuto);
            main.Shown += (s, e) => update.CheckUpdate(Update.Flags.Auto);
            main.FormClosed += (s, e) => update.CleanUp();

            Application.Run(main);
            return 0;
        }
    }
}
