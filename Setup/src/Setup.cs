/*
 * Installs a fixed list of files embedded in this executable into a per-user folder, then starts
 * the installed launcher. Main chooses a mode from the arguments. Self-test installs into a folder
 * beside the executable and shows no dialogs. Update waits for a given process to exit, then
 * installs without asking. Any other arguments ask the user to confirm first. Install stages every
 * file in a temporary subfolder, then commits each into place, undoing committed files in reverse
 * if a step fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal static class Setup
{
    /// <summary>
    /// Payload[0] is the executable started after installing, and this order also sets the commit
    /// order and the reverse order of rollback.
    /// </summary>
    private static readonly string[] Payload =
    {
        "Elderion Launcher.exe", "shard.json", "guide.txt", "news.txt", "assets.json"
    };

    [STAThread]
    private static int Main(string[] args)
    {
        bool selfTest = args.Length == 1 && args[0] == "--self-test";
        // Any other argument shape, such as no arguments or three, falls through to the
        // interactive install; a non-numeric pid makes int.Parse throw and Main return 1.
        bool update = args.Length == 2 && args[0] == "--update";
        try
        {
            if (selfTest)
            {
                string target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installation-test");
                Install(target);
                return 0;
            }
            if (update)
            {
                int pid = int.Parse(args[1]);
                try
                {
                    // Waits up to ten seconds for the running launcher to exit so its executable
                    // can be replaced; an ArgumentException means the process has already gone,
                    // and updating continues. HasExited is polled because Mono's WaitForExit returns
                    // at once for a process that is not its own child.
                    using (Process old = Process.GetProcessById(pid))
                        if (!SpinWait.SpinUntil(() => old.HasExited, 10000))
                            throw new IOException("Launcher kapanmadı.");
                }
                catch (ArgumentException) { }
            }
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elderion Launcher");
            // Update mode skips the confirmation; choosing Cancel exits with 0, the same code as
            // success.
            if (!update && MessageBox.Show("Elderion Launcher bu kullanıcı için kurulacak." + Environment.NewLine + Environment.NewLine + path, "Elderion Kurulumu", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                return 0;
            Install(path);
            Process.Start(Path.Combine(path, Payload[0])).Dispose();
            return 0;
        }
        catch (Exception exception)
        {
            if (!selfTest)
                MessageBox.Show(exception.Message, "Elderion Kurulumu", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void Install(string target)
    {
        Directory.CreateDirectory(target);
        // The staging folder is named by a hyphen-free GUID, so it cannot clash with a payload
        // name or with another run's folder.
        string transaction = Path.Combine(target, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(transaction);
        try
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (string name in Payload)
            {
                using (Stream input = assembly.GetManifestResourceStream(name))
                using (FileStream output = File.Create(Path.Combine(transaction, name))) input.CopyTo(output);
            }
            int committed = 0;
            try
            {
                foreach (string name in Payload)
                {
                    string destination = Path.Combine(target, name);
                    string replacement = Path.Combine(transaction, name);
                    // An existing file is swapped out and its previous content kept as name.old in
                    // the staging folder, which the rollback below relies on.
                    if (File.Exists(destination)) File.Replace(replacement, destination, replacement + ".old");
                    else File.Move(replacement, destination);
                    committed++;
                }
            }
            catch
            {
                // Only committed files are undone, last first: if the third file fails, committed
                // is 2, so indexes 1 then 0 are restored from their .old copy, or deleted when no
                // earlier file existed.
                for (int index = committed - 1; index >= 0; index--)
                {
                    string destination = Path.Combine(target, Payload[index]);
                    string previous = Path.Combine(transaction, Payload[index] + ".old");
                    if (File.Exists(previous)) File.Replace(previous, destination, null); else File.Delete(destination);
                }
                throw;
            }
        }
        finally
        {
            // Runs on success and on failure, so the .old backups are discarded too and no
            // previous version remains after a successful install.
            foreach (string file in Directory.EnumerateFiles(transaction)) File.Delete(file);
            Directory.Delete(transaction);
        }
    }
}
