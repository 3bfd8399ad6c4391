/*
 * Specifies RewardLedger. Within one epoch, each source pays each phase once, and a token pays a
 * phase at most once. A ticket marked AllowRepeat may pay phases its source already paid with
 * another token. Tickets not pending payment, or from another epoch, pay nothing and use up
 * nothing. Receipts survive Export and a TerminalProtocol round trip, and Restore refuses states
 * that break these rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RecordingArchiver.Core;
using Xunit;

namespace RecordingArchiver.Tests.Core;

public sealed class RewardLedgerTests
{
    private static readonly string Epoch = Guid.NewGuid().ToString("N");
    private static readonly string Source = TerminalProtocol.PaymentKey(Guid.NewGuid().ToString());
    /// <summary>
    /// Phase values 1 and 2; PaidPhases reads as their sum, so both paid gives 3 and phase 2 alone
    /// gives 2.
    /// </summary>
    private static readonly RewardPhase[] Phases = [(RewardPhase)1, (RewardPhase)2];

    private static RewardTicket Ticket(string token, bool pending = true, bool repeat = false, string? epoch = null) =>
        new() { Epoch = epoch ?? Epoch, SourceKey = Source, Token = token, PayPending = pending, AllowRepeat = repeat };

    /// <summary>
    /// Applies the phases in order and records which ones paid.
    /// </summary>
    private static bool[] PlayAll(RewardLedger ledger, RewardTicket ticket) => [.. Phases.Select(p => ledger.TryApply(ticket, p))];

    // Each play lists which phases it paid, in order: "native", "discA", "discA again", "repeatB", ...
    [Theory]
    [InlineData("native,discA", "11,00")]
    [InlineData("discA,native,discA", "11,00,00")]
    [InlineData("native,repeatB,repeatB,native", "11,11,00,00")]
    [InlineData("repeatB,repeatB,discA", "11,00,00")]
    [InlineData("unpaid,otherEpoch,native", "00,00,11")]
    public void EachSourcePaysEachPhaseOnceUnlessADiscMayRepeat(string plays, string paid)
    {
        // Third row traced: native pays both phases; repeatB, allowed to repeat, pays both again
        // for the same source; repeatB's second play and native's second play pay nothing, because
        // each token pays a phase once.
        RewardLedger ledger = new(Epoch);
        Dictionary<string, RewardTicket> tickets = new()
        {
            ["native"] = Ticket("native"), ["discA"] = Ticket("discA"), ["repeatB"] = Ticket("repeatB", repeat: true),
            ["unpaid"] = Ticket("unpaid", pending: false), ["otherEpoch"] = Ticket("native", epoch: Guid.NewGuid().ToString("N")),
        };
        string result = string.Join(",", plays.Split(',').Select(play =>
        {
            // CanApply, asked before each play, must predict TryApply exactly, so the dry run and
            // the payment agree.
            bool[] can = [.. Phases.Select(p => ledger.CanApply(tickets[play], p))];
            bool[] did = PlayAll(ledger, tickets[play]);
            Assert.Equal(can, did);
            return string.Concat(did.Select(d => d ? '1' : '0'));
        }));
        Assert.Equal(paid, result);
        Assert.Equal(3, ledger.PaidPhases(Source));
    }

    [Fact]
    public void ReceiptsSurviveExportAndRestore()
    {
        RewardLedger ledger = new(Epoch);
        Assert.True(ledger.CanApply(Ticket("discA"), Phases[1]));
        Assert.Equal(0, ledger.PaidPhases(Source));
        ledger.TryApply(Ticket("discA"), Phases[1]);
        // The export goes through TerminalProtocol encoding, as the room ledger does, before
        // Restore.
        RewardLedger restored = RewardLedger.Restore(TerminalProtocol.Decode<RewardLedgerState>(TerminalProtocol.Encode(ledger.Export())));
        Assert.Equal((Epoch, 2), (restored.Epoch, restored.PaidPhases(Source)));
        // After restore, phase 2 stays paid for the source, so a new token is refused there but
        // still pays phase 1.
        Assert.False(restored.TryApply(Ticket("native"), Phases[1]));
        Assert.True(restored.TryApply(Ticket("native"), Phases[0]));
    }

    /// <summary>
    /// Each state breaks one rule: an epoch that is not a GUID, a missing source map, a source
    /// value of 4 outside the phases 1 and 2, and a token recorded with 0.
    /// </summary>
    public static TheoryData<RewardLedgerState> BadStates => new()
    {
        new RewardLedgerState { Epoch = "not-a-guid" },
        new RewardLedgerState { Epoch = Epoch, Sources = null! },
        new RewardLedgerState { Epoch = Epoch, Sources = new() { [Source] = 4 } },
        new RewardLedgerState { Epoch = Epoch, Tokens = new() { ["discA"] = 0 } },
    };

    [Theory, MemberData(nameof(BadStates))]
    public void RestoreRefusesBadReceipts(RewardLedgerState state) =>
        Assert.Throws<InvalidDataException>(() => RewardLedger.Restore(state));
}
