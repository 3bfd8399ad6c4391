namespace RecordingArchiver.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public sealed class RewardTicket
{
    public string Epoch { get; set; } = "";
    /// <summary>Payment key of the source video; its clips and sequences share it.</summary>
    public string SourceKey { get; set; } = "";
    /// <summary>What is played: a disc's alias id, or the native recording's own id.</summary>
    public string Token { get; set; } = "";
    /// <summary>Native recordings leave it set; a disc may turn it off.</summary>
    public bool PayPending { get; set; } = true;
    public bool AllowRepeat { get; set; }
}

/// <summary>Published form of the ledger; phases are RewardPhase bit masks.</summary>
public sealed class RewardLedgerState
{
    public string Epoch { get; set; } = "";
    public Dictionary<string, int> Sources { get; set; } = [];
    public Dictionary<string, int> Tokens { get; set; } = [];
}

/// <summary>
/// Receipts of one epoch. Each source pays each phase once, to whatever plays it first; a token
/// never pays a phase twice; a token allowed to repeat may pay a phase its source already paid.
/// </summary>
public sealed class RewardLedger
{
    private static readonly int AllPhases = Enum.GetValues(typeof(RewardPhase)).Cast<int>().Aggregate(0, (a, b) => a | b);
    private readonly Dictionary<string, int> sources = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> tokens = new(StringComparer.Ordinal);

    public string Epoch { get; }

    public RewardLedger(string epoch)
    {
        TerminalProtocol.RequireGuid(epoch);
        Epoch = epoch;
    }

    public RewardLedgerState Export() => new() { Epoch = Epoch, Sources = new(sources), Tokens = new(tokens) };

    /// <summary>The state comes from room properties any client can write, so all of it is checked.</summary>
    public static RewardLedger Restore(RewardLedgerState state)
    {
        if (state?.Sources == null || state.Tokens == null) throw new InvalidDataException("Invalid reward ledger.");
        RewardLedger ledger = new(state.Epoch);
        foreach ((Dictionary<string, int> from, Dictionary<string, int> to) in new[] { (state.Sources, ledger.sources), (state.Tokens, ledger.tokens) })
            foreach (KeyValuePair<string, int> receipt in from)
            {
                if (string.IsNullOrEmpty(receipt.Key) || receipt.Value <= 0 || (receipt.Value & ~AllPhases) != 0)
                    throw new InvalidDataException("Invalid reward receipt.");
                to.Add(receipt.Key, receipt.Value);
            }
        return ledger;
    }

    public bool CanApply(RewardTicket ticket, RewardPhase phase) => Decide(ticket, Bit(phase));

    public bool TryApply(RewardTicket ticket, RewardPhase phase)
    {
        int bit = Bit(phase);
        if (!Decide(ticket, bit)) return false;
        sources[ticket.SourceKey] = PhasesOf(sources, ticket.SourceKey) | bit;
        tokens[ticket.Token] = PhasesOf(tokens, ticket.Token) | bit;
        return true;
    }

    public int PaidPhases(string paymentKey) => PhasesOf(sources, paymentKey);

    private bool Decide(RewardTicket ticket, int bit) =>
        ticket.Epoch == Epoch && ticket.PayPending && !string.IsNullOrEmpty(ticket.SourceKey) && !string.IsNullOrEmpty(ticket.Token) &&
        (PhasesOf(tokens, ticket.Token) & bit) == 0 &&
        ((PhasesOf(sources, ticket.SourceKey) & bit) == 0 || ticket.AllowRepeat);

    private static int PhasesOf(Dictionary<string, int> receipts, string key) => receipts.TryGetValue(key, out int phases) ? phases : 0;

    private static int Bit(RewardPhase phase) => Enum.IsDefined(typeof(RewardPhase), phase)
        ? (int)phase : throw new ArgumentOutOfRangeException(nameof(phase));
}
