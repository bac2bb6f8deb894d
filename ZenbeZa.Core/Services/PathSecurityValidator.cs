namespace ZenbeZa.Core.Services;

/// <summary>
/// Valide les chemins avant toute opération sur le système.
/// Protège contre la traversée de répertoire et les accès système non autorisés.
/// </summary>
public static class PathSecurityValidator
{
    /// <summary>
    /// An entry can be empty where the folder is not defined. The check below skips those.
    /// </summary>
    private static readonly string[] ProtectedSystemRoots = new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.GetFolderPath(Environment.SpecialFolder.System),
        Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
    };

    /// <summary>
    /// Valide qu'un chemin est sûr à inspecter.
    /// </summary>
    public static bool IsSafeToInspect(string path, out string reason)
    {
        reason = string.Empty;
        if (string.IsNullOrWhiteSpace(path)) { reason = "Chemin vide."; return false; }
        try
        {
            // Resolves relative segments such as ".." before any test.
            var fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
            { reason = "Chemin introuvable."; return false; }

            // Exclure les liens symboliques et jonctions (protection loop)
            var attr = File.GetAttributes(fullPath);
            // Any reparse point is refused, whether symbolic link or junction.
            if ((attr & FileAttributes.ReparsePoint) != 0)
            { reason = "Lien symbolique ou jonction ignoré par sécurité."; return false; }

            return true;
        }
        catch (Exception ex) { reason = ex.Message; return false; }
    }

    /// <summary>
    /// Vérifie si le chemin est un fichier système critique protégé.
    /// </summary>
    public static bool IsProtectedSystemFile(string filePath)
    {
        // An empty path, or a path that fails to resolve, counts as protected, so callers refuse
        // the action.
        if (string.IsNullOrWhiteSpace(filePath)) return true;
        try
        {
            var fullPath = Path.GetFullPath(filePath);
            foreach (var root in ProtectedSystemRoots)
            {
                // Case-insensitive test on the full resolved path: the root itself or a path
                // below it, not a sibling whose name starts with the root's name.
                if (!string.IsNullOrEmpty(root) &&
                    fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                    (fullPath.Length == root.Length || fullPath[root.Length] == Path.DirectorySeparatorChar))
                    return true;
            }
            return false;
        }
        catch { return true; }
    }
}
