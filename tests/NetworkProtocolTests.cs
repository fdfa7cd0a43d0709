/*
 * Tests ObruchnikNetProtocol's fixed-size frame encoding, ObruchnikNetReceiver's acceptance rules
 * and ObruchnikWarningGate's wait for peer acknowledgements. Frame builds one valid frame whose
 * fields the decode assertions read back, and each receiver case varies its life, sequence, send
 * time, phase or flags.
 */
using System;
using Obruchnik.Runtime;
using Xunit;

namespace Obruchnik.Tests;

// Network frames: encode, validate and decode; the version header; the receiver's order rules; the
// warning acknowledgement.
public class NetworkProtocolTests
{
    static ObruchnikNetFrame Frame(long life = 1, long sequence = 1, double sent = 10)
    {
        var f = new ObruchnikNetFrame { View = 5, Life = life, Sequence = sequence, Sent = sent, Phase = CombatPhase.Warn, Physical = 2, Flags = 1, Target = 3, Heading = 45 };
        // Root and each joint take seven floats. With entries 3 to 5 left at zero, a 1 in the last
        // entry keeps each rotation of unit length, which Encode requires.
        f.Root[0] = 1; f.Root[1] = 2; f.Root[2] = 3; f.Root[6] = 1;
        f.Volume[6] = 1; f.Volume[7] = f.Volume[8] = f.Volume[9] = 1;
        // Joint i gets x = 0.1 * (i % 5), so joint 4 carries the 0.4 read back after decoding.
        for (var i = 0; i < ObruchnikNetProtocol.Nodes; i++) { f.Joints[i * 7] = 0.1f * (i % 5); f.Joints[i * 7 + 6] = 1; }
        return f;
    }

    [Fact]
    public void FrameEncodesAndDecodesOnlyWithinTheContractAndVersion()
    {
        var bytes = ObruchnikNetProtocol.Encode(Frame());
        Assert.Equal(ObruchnikNetProtocol.Bytes, bytes.Length);
        Assert.True(ObruchnikNetProtocol.TryDecode(bytes, out var decoded));
        Assert.Equal((5, 1L, CombatPhase.Warn, (byte)2, 3, 45f, 3f), (decoded.View, decoded.Life, decoded.Phase, decoded.Physical, decoded.Target, decoded.Heading, decoded.Root[2]));
        Assert.Equal(0.4f, decoded.Joints[4 * 7]);
        // A foreign protocol version in the header is refused before any field is read.
        var foreign = (byte[])bytes.Clone(); foreign[4] = 2;
        Assert.False(ObruchnikNetProtocol.TryDecode(foreign, out _));
        // A buffer one byte short of the fixed length is also refused.
        Assert.False(ObruchnikNetProtocol.TryDecode(bytes[..^1], out _));
        // Out-of-contract frames are never encoded: a phase past 14, a non-unit joint rotation.
        var phase = Frame(); phase.Phase = (CombatPhase)15;
        var joint = Frame(); joint.Joints[6] = 2;
        Assert.Throws<ArgumentException>(() => ObruchnikNetProtocol.Encode(phase));
        Assert.Throws<ArgumentException>(() => ObruchnikNetProtocol.Encode(joint));
    }

    [Fact]
    public void ReceiverAcceptsOnlyTheMastersFreshFrames()
    {
        var receiver = new ObruchnikNetReceiver();
        receiver.Reset(1);
        // The second argument is 2 here and 1 below, and only 1 is accepted; 2 is refused as
        // "authority".
        Assert.False(receiver.Accept(Frame(), 2, 1, 5, 10));
        Assert.Equal("authority", receiver.Rejection);
        Assert.True(receiver.Accept(Frame(), 1, 1, 5, 10));
        Assert.False(receiver.Accept(Frame(sequence: 1), 1, 1, 5, 10));
        Assert.Equal("stale-life-or-sequence", receiver.Rejection);
        // Sequence 2 sent at 4, earlier than the accepted frame's 10, is refused as well.
        Assert.False(receiver.Accept(Frame(sequence: 2, sent: 4), 1, 1, 5, 10));
        var changed = Frame(sequence: 2); changed.Phase = CombatPhase.Lower;
        // Moving from Warn to Lower in the next frame is refused as a phase transition.
        Assert.False(receiver.Accept(changed, 1, 1, 5, 10));
        Assert.Equal("phase-transition", receiver.Rejection);
        var inactive = Frame(sequence: 3); inactive.Flags = 0;
        // Flags 0 is accepted but marks this life inactive. Later frames of life 1 are then
        // refused, until a frame for life 2 is accepted.
        Assert.True(receiver.Accept(inactive, 1, 1, 5, 10));
        Assert.False(receiver.Accept(Frame(sequence: 4), 1, 1, 5, 10));
        Assert.Equal("inactive-life", receiver.Rejection);
        Assert.True(receiver.Accept(Frame(life: 2), 1, 1, 5, 10));
    }

    [Fact]
    public void WarningWaitsForEveryPeersAcknowledgement()
    {
        var gate = new ObruchnikWarningGate();
        // The peer list holds 2, 3 twice and 0, but acknowledgements from 2 and 3 are enough to
        // make it ready.
        gate.Begin(1, 1, 1, new[] { 2, 3, 3, 0 }, 10);
        Assert.True(gate.Acknowledge(2, 1, 1, 1, 10.3));
        // A repeated acknowledgement from the same peer returns false.
        Assert.False(gate.Acknowledge(2, 1, 1, 1, 10.4));
        // Peer 3 sends 2 as the third value where Begin used 1, so it is refused.
        Assert.False(gate.Acknowledge(3, 1, 2, 1, 10.4));
        Assert.False(gate.Ready(12));
        Assert.True(gate.Acknowledge(3, 1, 1, 1, 11));
        Assert.False(gate.Ready(11.7));
        // The last acknowledgement arrived at 11, and Ready turns true between 11.7 and 11.75.
        Assert.True(gate.Ready(11.75));
        gate.Begin(1, 2, 1, new[] { 2 }, 20);
        Assert.False(gate.Expired(23.9));
        // Begun at 20, the gate expires at 24, not at 23.9.
        Assert.True(gate.Expired(24));
        // Once the gate has expired, an acknowledgement with its values is refused.
        Assert.False(gate.Acknowledge(2, 1, 2, 1, 24));
    }
}
