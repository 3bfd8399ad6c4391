/*
 * Drives the game with scripted commands and checks the log for how the archive terminal behaves.
 * It covers opening the panel, preparing discs from live or archived clips, playback on the
 * television and payouts. Each test builds one command list from small shared pieces. It then
 * reads the result back either by splitting the log into printed panels or by matching status and
 * revenue lines with regular expressions.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RecordingArchiver.Tests.Plugin;

[Collection("Plugin")]
public sealed class TerminalFlowTests
{
    private static readonly string[] OpenSequence = { "goto station", "press Ctrl+U", "click I_000", "click Host", "click Todos" };
    /// <summary>
    /// Options go between the selection and Preparar, so a click such as Permitir is toggled before
    /// the disc is prepared; the wait and Escape then close the panel.
    /// </summary>
    private static string[] Prepare(params string[] options) => OpenSequence.Concat(options).Concat(new[] { "click Preparar", "wait 1.5", "press Escape" }).ToArray();
    /// <summary>
    /// Flattens mixed parts into one command list: a string[] is spliced in whole and anything else
    /// is cast to string. For example, Script("a", Prepare()) yields "a" followed by every Prepare
    /// step.
    /// </summary>
    private static string[] Script(params object[] parts) => parts.SelectMany(p => p as string[] ?? new[] { (string)p }).ToArray();

    [Fact]
    public void PanelListsIncursionsPlayersAndClipsAndTakesTheGamesInputWhileOpen()
    {
        using var game = new GameFolder();
        var log = game.Run("record 2", "underground", "press Ctrl+U", "record 1", "surface", "wait 1.5", "goto away", "press Ctrl+U",
            "goto station", "press Ctrl+U", "screen", "click Host", "click Clip 2", "click Cobrar", "press Tab", "screen",
            "interact station", "press Escape", "screen", "press Ctrl+U", "press Ctrl+U", "press Ctrl+U", "goto away", "screen", "press Escape");
        // The lookahead split keeps each panel header at the start of its piece, so screens[0] is
        // the log before the first panel and each later element is one printed panel.
        var screens = Regex.Split(log, "(?=  Archivo de grabaciones\n)");
        Assert.Equal(3, screens.Length);                      // Ctrl+U far away and underground opened nothing
        Assert.Contains("Partida actual · 3 clips", screens[1]);
        Assert.Contains("[I_000 / Superficie]", screens[1]);
        Assert.Contains("[I_001]", screens[1]);
        Assert.Contains("[Host / 2 clips]", screens[1]);
        Assert.Contains("[Todos seguidos · 2 clips]", screens[2]);
        Assert.Contains("Host / I_000 · Clip 2", screens[2]);
        Assert.Contains("Pago original: pendiente", screens[2]);
        Assert.Contains("[ ] Cobrar visitas e ingresos pendientes", screens[2]);
        Assert.Contains("[ ] Permitir un cobro adicional con este disco (disabled)", screens[2]);
        Assert.Contains("> [I_000 / Superficie]", screens[2]);           // Tab moved on from Cerrar
        Assert.Contains("the game takes no input now", screens[2]);
        Assert.Single(Regex.Matches(log, "escape menu open")); // only the last Escape, once the panel was gone
        Assert.EndsWith("  Ctrl+U · Archivo de grabaciones · v1.6.2\n[Game] escape menu open\n", screens[2]); // Escape closed it; away, nothing shows
    }

    [Fact]
    public void DiscIsPreparedIntoTheDiscSlotFromTheArchivedCopyWhenRecLostIt()
    {
        using var game = new GameFolder(GameFolder.Fast);
        using var host = new HostProcess(game);
        host.Send("record 1", "wait 3");
        host.Send("status");
        host.WaitFor("recording ");
        // Deleting the folder named in the status line means the disc can only come from the
        // archived copy.
        Directory.Delete(Path.Combine(game.Rec, Regex.Match(host.Output, "recording (\\S+):").Groups[1].Value), true);
        // The asserts expect two of the later Preparar clicks to be refused: one with the
        // free-the-slot message, and one after Bob joins with the all-players message.
        var log = host.Finish(Script(Prepare(), "status", "extract", "wait 0.5", OpenSequence, "click Preparar", "screen", "join Bob", "click Preparar", "screen"));
        var alias = Regex.Match(log, "disc slot: Disc (\\S+)").Groups[1].Value;
        // A 36-character run of hex digits and hyphens has the shape of GUID text.
        Assert.Matches("^[0-9a-f-]{36}$", alias);
        Assert.Matches("recording " + alias + ": 1 clip\\(s\\) in .*CWRA_Terminal", log);
        Assert.Contains("Deja libre la ranura del disco antes de prepararlo.", log);
        Assert.Contains("Todos los jugadores deben tener Recording Archiver", log);
    }

    [Fact]
    public void ClipsFoundNowhereGiveNoDiscAndTheWaitEndsAfterAMinute()
    {
        using var game = new GameFolder();
        using var host = new HostProcess(game);
        host.Send("record 1", "wait 1.2", "status");
        host.WaitFor("disc slot: ");           // the terminal has seen the clip
        // Removing the recorded video after the terminal has seen the clip leaves that clip
        // nowhere to be prepared from.
        Directory.Delete(Path.Combine(game.Rec, host.RecordedVideo), true);
        // The 60-second wait lets the stalled preparation run out, which the cancellation message
        // and the empty slot confirm.
        var log = host.Finish(Script(OpenSequence, "click Preparar", "wait 1.5", "screen", "wait 60", "screen", "status"));
        Assert.Contains("No se pudo preparar un clip; el disco no se entregará", log);
        Assert.Contains("Preparación cancelada: faltan clips o confirmaciones de otros clientes.", log);
        Assert.Contains("disc slot: empty", log);
    }

    [Fact]
    public void ConsoleStandsBesideTheStationOnlyOnTheSurface()
    {
        using var game = new GameFolder();
        var log = game.Run("wait 1.2", "goto console", "interact console", "screen", "press Escape", "underground", "wait 1.2", "interact console", "surface", "wait 1.2", "goto console", "interact console");
        // Exactly two hovers, one on the surface before the trip underground and one after it; the
        // interact underground finds no console.
        Assert.Equal(2, Regex.Matches(log, "hover: Abrir archivo de grabaciones").Count);
        Assert.Contains("  Archivo de grabaciones", log);
        Assert.Contains("nothing to interact with: console", log);
    }

    [Fact]
    public void TelevisionPausesFinishesOnceAndReplaysForTheMasterNearTheScreen()
    {
        using var game = new GameFolder();
        var log = game.Run("record 2", "extract", "wait 0.5", "upload", "wait 1", "screen", "press Ctrl+P", "wait 0.5", "status", "press Ctrl+P", "status",
            "interact station", "wait 1", "status", "interact replay", "status", "press Ctrl+J", "wait 1", "status", "join Bob", "interact replay", "screen");
        Assert.Contains("Ctrl+P · Pausar   Ctrl+J · Terminar   Interactuar · Terminar", log);
        // Each status line becomes state|views|save group, so the expected array traces pause,
        // resume, finish, replay and the second finish in order.
        var tv = Regex.Matches(log, "tv: (\\w+) .*views: '([^']*)'  save group: (\\w+)").Select(m => m.Groups[1].Value + "|" + m.Groups[2].Value + "|" + m.Groups[3].Value).ToArray();
        Assert.Equal(new[] { "stopped||hidden", "playing||hidden", "stopped|Views: 20|shown", "playing||hidden", "stopped|Views: 20|shown" }, tv);
        // A single revenue line although the video finished twice, so the replay pays nothing
        // more.
        Assert.Single(Regex.Matches(log, "\\[Game\\] Revenue \\$200"));
        Assert.Contains("hover: Terminar reproducción · Ctrl+J", log);
        Assert.Contains("Controles de la tele: todos necesitan", log);
    }

    /// <summary>
    /// With no option the disc pays $0 after the source's $100; Permitir allows a second $100;
    /// adding Cobrar brings the disc back to $0.
    /// </summary>
    [Theory]
    [InlineData(new string[0], "$100|$0", 100)]
    [InlineData(new[] { "click Permitir" }, "$100|$100", 200)]
    [InlineData(new[] { "click Permitir", "click Cobrar" }, "$100|$0", 100)]
    public void DiscsPayOnlyWhatTheSourceStillOwesOrOnceMoreWhenAllowed(string[] options, string notifications, int money)
    {
        using var game = new GameFolder();
        var log = game.Run(Script("record 1", "extract", "wait 0.5", "upload", "wait 4", Prepare(options), "upload", "wait 4", "status"));
        Assert.Equal(notifications, string.Join("|", Regex.Matches(log, "\\[Game\\] Revenue (\\$\\d+)").Select(m => m.Groups[1].Value)));
        // Quota is a tenth of money in every row, so 200 gives quota 20 and 100 gives 10.
        Assert.Contains($"money: {money}  quota: {money / 10}", log);
        Assert.Contains(money == 200 ? "views: 'Views: 10'" : "views: 'Views: 0'", log);
    }

    [Fact]
    public void UnpaidSourcePaysThroughItsDiscAndAQuotaFailureStartsANewEpoch()
    {
        using var game = new GameFolder();
        // Running quotafail, then Ctrl+U and screen, shows the panel after the new epoch, where
        // the current game lists no clips.
        var log = game.Run(Script("record 2", "wait 1.2", Prepare(), "upload", "wait 6.5", "status", "quotafail", "wait 1.2", "press Ctrl+U", "screen"));
        Assert.Contains("Revenue $200", log);
        Assert.Contains("save button: hidden", log);          // a sequence without a full recording has nothing to export
        Assert.Contains("Partida actual · 0 clips", log);
    }

    [Fact]
    public void AliasDiscEvaluatesAsExtractedAfterAFailedExtraction()
    {
        using var game = new GameFolder();
        using var host = new HostProcess(game);
        host.Send("record 1");
        host.WaitFor("recorded 1 clip(s) in ");
        // A directory at the extracted file's path makes extraction fail, and the alias disc
        // prepared later must still be judged as extracted.
        Directory.CreateDirectory(Path.Combine(game.Rec, host.RecordedVideo, "extracted.webm"));
        var log = host.Finish(Script("extract", "wait 0.5", "upload", "wait 1", "wait 0.2", Prepare(), "upload", "wait 4.5", "status"));
        Assert.Contains("[Game] TV plays lost footage", log);
        Assert.Contains("Revenue $100", log);
        Assert.Contains("save button: shown", log);           // a single clip is its own full recording
    }
}
