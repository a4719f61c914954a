using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;

namespace Vidrion;

/// <summary>Chemins des fichiers vidéo produits par Vidrion.</summary>
static class VideoFiles
{
    /// <summary>Dossier naturel des vidéos sur la machine.</summary>
    public static readonly string OutputFolder =
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

    /// <summary>Dossier des données propres à l'application.</summary>
    public static readonly string DataFolder = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vidrion");

    /// <summary>
    /// Un nom temporaire, que Vidrion ne nomme à son goût (d'après le titre)
    /// qu'une fois l'enregistrement terminé.
    /// </summary>
    public static string NewTemporaryPath()
    {
        Directory.CreateDirectory(OutputFolder);

        return Path.Combine(OutputFolder,
            $"~enregistrement en cours {DateTime.Now:yyyy-MM-dd HH-mm-ss}.mp4");
    }

    /// <summary>
    /// Le chemin définitif, d'après le titre de la fenêtre capturée
    /// (sinon, d'après la date de l'enregistrement). Un fichier de même nom
    /// n'est jamais écrasé  : on numérote.
    /// </summary>
    public static string FinalPath(string title, DateTime startedAt)
    {
        var name = Sanitize(title);
        // A title that is empty or made only of spaces falls back to the date, e.g. "Capture du
        // 2024-03-05 à 14h07".
        if (name.Length == 0)
            name = $"Capture du {startedAt:yyyy-MM-dd} à {startedAt:HH'h'mm}";

        var path = Path.Combine(OutputFolder, name + ".mp4");
        // Numbering starts at 2, so "Name.mp4" is followed by "Name (2).mp4", "Name (3).mp4" and
        // so on; the loop stops at the first free name.
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(OutputFolder, $"{name} ({n}).mp4");

        return path;
    }

    // Les caractères interdits dans un nom de fichier Windows deviennent un trait d'union.
    static string Sanitize(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Trailing dots are removed because Windows drops them from file names, and "Titre..."
        // would then name a different file than expected.
        var clean = new string(s.Trim()
            .Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim().TrimEnd('.');

        // Cap the name at 150 characters so that the folder path, a " (n)" suffix and ".mp4" still
        // fit within usual Windows path limits; trim again in case the cut ends on a space.
        return clean.Length > 150 ? clean[..150].Trim() : clean;
    }

    /// <summary>
    /// Écrit les métadonnées Windows (titre, sous-titre, mots-clés) dans le
    /// fichier, via son API de propriétés.
    /// </summary>
    public static async Task WriteMetadataAsync(string path,
        string title, string subtitle, string label)
    {
        var props = new List<KeyValuePair<string, object>>();

        if (!string.IsNullOrWhiteSpace(title))
            props.Add(new KeyValuePair<string, object>("System.Title", title.Trim()));

        if (!string.IsNullOrWhiteSpace(subtitle))
            props.Add(new KeyValuePair<string, object>(
                "System.Media.SubTitle", subtitle.Trim()));

        // A label like "a; ;b" gives the two keywords "a" and "b".
        var keywords = label.Split(';', StringSplitOptions.RemoveEmptyEntries |
                                        StringSplitOptions.TrimEntries);
        if (keywords.Length > 0)
            props.Add(new KeyValuePair<string, object>("System.Keywords", keywords));

        // With nothing to write, return before opening the file through the storage API.
        if (props.Count == 0) return;

        var file = await StorageFile.GetFileFromPathAsync(path);
        await file.Properties.SavePropertiesAsync(props);
    }
}
