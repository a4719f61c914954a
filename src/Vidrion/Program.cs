/*
 * Runs the console recorder from start to finish. It parses options, lists capturable windows and
 * asks for one by number, then starts a RecordingSession on a temporary file. While recording, it
 * polls every 250 ms for Enter, a closed window or a failure, and redraws a status line each time.
 * After stopping, it moves the file to a name built from the window title and start time, then
 * writes the optional title, subtitle and keywords the user types as metadata. Exit codes are 2
 * for a bad command line, 1 when nothing can be chosen or started, and 0 on success.
 */
using Vidrion.Capture;

namespace Vidrion;

/// <summary>
/// Démarrage de Vidrion : choix d'une fenêtre, enregistrement jusqu'à Entrée, puis nom et
/// métadonnées du fichier.
/// </summary>
internal static class Program
{
    private const string Usage =
        "Usage : Vidrion [--fps N] [--client] [--no-cursor] [--audio application|system|none] [--quality compact|standard|high]";

    internal static async Task<int> Main(string[] args)
    {
        var options = ParseOptions(args);
        if (options is null)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        var windows = WindowInfo.EnumerateCapturable();
        if (windows.Count == 0)
        {
            Console.WriteLine("Aucune fenêtre à enregistrer.");
            return 1;
        }
        // Numbers start at 1 and are right-aligned in three columns; the answer read below is
        // mapped back with n - 1.
        for (int i = 0; i < windows.Count; i++)
            Console.WriteLine($"{i + 1,3}. {windows[i].Display}");

        WindowInfo? window = null;
        while (window is null)
        {
            Console.Write("Numéro de la fenêtre à enregistrer : ");
            var answer = Console.ReadLine();
            // Plus rien à lire : personne ne répondra.
            if (answer is null) return 1;
            // Only 1 to Count is accepted. Letters, 0 or a number out of range ask again, so the
            // loop ends only on a valid choice or at end of input.
            if (int.TryParse(answer.Trim(), out int n) && n >= 1 && n <= windows.Count)
                window = windows[n - 1];
        }

        // Passed to FinalPath, which names the file after this date when the title is blank.
        var startedAt = DateTime.Now;
        RecordingSession session;
        try
        {
            // The with expression copies the parsed options and fills the handle, process id and
            // output path, which ParseOptions leaves at 0, 0 and an empty string.
            session = await RecordingSession.StartAsync(options with
            {
                WindowHandle = window.Handle,
                ProcessId = window.ProcessId,
                OutputPath = VideoFiles.NewTemporaryPath(),
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine("Impossible de démarrer l'enregistrement : " + ex.Message);
            return 1;
        }

        Console.WriteLine($"Enregistrement en {session.Width}x{session.Height}. Entrée pour arrêter.");
        if (session.AudioWarning is not null)
            Console.WriteLine(session.AudioWarning);

        // null : arrêt demandé par Entrée ; sinon, la raison de l'arrêt.
        var stop = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Enter and both handlers all use TrySetResult, so whichever comes first sets the reason
        // and later ones are ignored.
        session.SourceClosed += () => stop.TrySetResult("La fenêtre a été fermée.");
        session.Failed += ex => stop.TrySetResult("Échec de l'enregistrement : " + ex.Message);
        while (!stop.Task.IsCompleted)
        {
            // Reads every pending key in each round, so other keystrokes are discarded instead of
            // piling up ahead of Enter.
            while (Console.KeyAvailable)
                if (Console.ReadKey(true).Key == ConsoleKey.Enter)
                    stop.TrySetResult(null);
            // The leading carriage return overwrites the same console line on each refresh.
            Console.Write("\r" + StatusLine(session));
            // Wakes as soon as stop completes; otherwise it wakes after 250 ms to redraw the
            // status line.
            await Task.WhenAny(stop.Task, Task.Delay(250));
        }
        Console.WriteLine();
        if (stop.Task.Result is { } reason)
            Console.WriteLine(reason);

        await session.StopAsync();

        // FinalPath numbers the name rather than reuse an existing file, so the move normally
        // finds its target free.
        var finalPath = VideoFiles.FinalPath(window.Title, startedAt);
        File.Move(session.OutputPath, finalPath);

        Console.Write("Titre (facultatif) : ");
        // At end of input each answer becomes empty. When nothing but blanks and separators is
        // given, WriteMetadataAsync leaves the file unopened.
        var title = Console.ReadLine() ?? "";
        Console.Write("Sous-titre (facultatif) : ");
        var subtitle = Console.ReadLine() ?? "";
        Console.Write("Mots-clés, séparés par « ; » (facultatif) : ");
        var keywords = Console.ReadLine() ?? "";
        await VideoFiles.WriteMetadataAsync(finalPath, title, subtitle, keywords);

        Console.WriteLine("Vidéo enregistrée : " + finalPath);
        return 0;
    }

    /// <summary>Les options de la ligne de commande ; null pour une option inconnue ou une
    /// valeur invalide.</summary>
    private static RecordingOptions? ParseOptions(string[] args)
    {
        // Starting values for every setting. An option missing from args keeps its value here;
        // --client and --no-cursor can only flip their flag one way.
        var o = new RecordingOptions(0, 0, 30, false, true, AudioMode.Application, VideoQuality.Standard, "");
        for (int i = 0; i < args.Length; i++)
        {
            // The next argument, or null after the last one. When a when guard fails, for example
            // "--fps 0" or a trailing "--quality", the switch falls to default and the whole line
            // is rejected.
            string? value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--fps" when int.TryParse(value, out int fps) && fps > 0:
                    o = o with { Fps = fps };
                    // Skips the value just consumed. With "--fps 60 --client", i goes from 0 to 2,
                    // so "--client" is read next and "60" is not taken as an option.
                    i++;
                    break;
                case "--client":
                    o = o with { ClientAreaOnly = true };
                    break;
                case "--no-cursor":
                    o = o with { ShowCursor = false };
                    break;
                case "--audio" when TryParseName(value, out AudioMode audio):
                    o = o with { Audio = audio };
                    i++;
                    break;
                case "--quality" when TryParseName(value, out VideoQuality quality):
                    o = o with { Quality = quality };
                    i++;
                    break;
                default:
                    return null;
            }
        }
        return o;
    }

    // Seuls les noms de l'énumération sont admis, pas leurs numéros.
    private static bool TryParseName<T>(string? value, out T result) where T : struct, Enum
    {
        result = default;
        // Enum.TryParse alone also accepts numeric strings such as "1", so the name list is
        // checked first. Both checks ignore case, so "SYSTEM" is accepted but "--audio 1" is not.
        return value is not null && Enum.GetNames<T>().Contains(value, StringComparer.OrdinalIgnoreCase)
               && Enum.TryParse(value, true, out result);
    }

    // Durée écoulée et, avec du son, un vu-mètre de 20 cases.
    private static string StatusLine(RecordingSession session)
    {
        var line = session.Elapsed.ToString(@"hh\:mm\:ss");
        if (session.HasAudio)
            line += "  [" + new string('#', (int)(session.TakeAudioPeak() * 20)).PadRight(20) + "]";
        return line;
    }
}
