namespace BrimeRex.Core;

/// <summary>
/// Applies a downloaded update under a journal, so an interruption at any step is rolled back to the
/// previous release by the next Recover.
/// </summary>
public static class ClientTransaction
{
    private sealed record Journal(List<string> Needed, List<string> Remove);

    public static void Apply(string root, List<ClientFile> needed, List<string> remove, string objects, Action markVerified)
    {
        var folder = Folder(root);
        ClientPaths.RejectLinks(folder);
        Directory.CreateDirectory(folder);
        // Finished copies are staged first, so every file is later put in place by a move. Files with
        // the same content each get their own copy of the shared object.
        for (var index = 0; index < needed.Count; index++)
        {
            File.Copy(Path.Combine(objects, needed[index].Sha256), Path.Combine(folder, index + ".new"), true);
        }
        var installed = Installed(root);
        if (File.Exists(installed))
        {
            File.Copy(installed, Path.Combine(folder, "installed.json"), true);
        }
        // From here on the journal exists, and Recover restores the previous release.
        var journal = new Journal(needed.Select(file => file.Path).ToList(), remove);
        LauncherJson.Write(Path.Combine(folder, "journal.json"), journal);

        var paths = journal.Needed.Concat(remove).ToList();
        for (var index = 0; index < paths.Count; index++)
        {
            var target = Target(root, paths[index]);
            if (File.Exists(target))
            {
                File.Move(target, Path.Combine(folder, index + ".old"));
            }
            if (index < needed.Count)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(Path.Combine(folder, index + ".new"), target);
            }
        }
        markVerified();
        // Deleting the journal commits the new release; the old copies are dropped after it.
        File.Delete(Path.Combine(folder, "journal.json"));
        Directory.Delete(folder, true);
    }

    public static void Recover(string root)
    {
        var folder = Folder(root);
        ClientPaths.RejectLinks(folder);
        if (!Directory.Exists(folder))
        {
            return;
        }
        var journalPath = Path.Combine(folder, "journal.json");
        // Without a journal nothing was moved yet, or everything was committed; only the copies remain.
        if (File.Exists(journalPath))
        {
            var journal = LauncherJson.Read<Journal>(journalPath);
            var paths = journal.Needed.Concat(journal.Remove).ToList();
            for (var index = 0; index < paths.Count; index++)
            {
                var target = Target(root, paths[index]);
                var old = Path.Combine(folder, index + ".old");
                if (File.Exists(old))
                {
                    File.Move(old, target, true);
                }
                // A new file whose staged copy is gone was moved in where no file stood before.
                else if (index < journal.Needed.Count && !File.Exists(Path.Combine(folder, index + ".new")))
                {
                    File.Delete(target);
                }
            }
            var saved = Path.Combine(folder, "installed.json");
            if (File.Exists(saved))
            {
                File.Move(saved, Installed(root), true);
            }
            else
            {
                File.Delete(Installed(root));
            }
        }
        Directory.Delete(folder, true);
    }

    private static string Folder(string root) => Path.Combine(root, ".launcher", "transaction");

    private static string Installed(string root) => Path.Combine(root, ".launcher", "installed.json");

    // Every folder between root and the file is checked too, so no move passes through a linked folder.
    private static string Target(string root, string relative)
    {
        var target = ClientPaths.Below(root, relative);
        var top = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        for (var path = target; path.Length > top.Length; path = Path.GetDirectoryName(path)!)
        {
            ClientPaths.RejectLinks(path);
        }
        return target;
    }
}
