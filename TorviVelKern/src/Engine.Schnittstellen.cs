/*
 * Declares the contract for a block device that is read and written at byte offsets and has a
 * sector size, a total size and a Sichern step, plus a callback that reports a phase's progress in
 * bytes.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace TorviVel.Kern;

public static partial class Engine
{
    /// <summary>Blockweise les- und beschreibbares Gerät.</summary>
    public interface IGeraet : IDisposable
    {
        int Sektor { get; }
        long Groesse { get; }
        void Lesen(long offset, Span<byte> ziel);
        void Schreiben(long offset, ReadOnlySpan<byte> quelle);
        void Sichern();
    }

    /// <summary>Meldet den Fortschritt einer Phase in Bytes.</summary>
    public delegate void Melder(string phase, long erledigt, long gesamt);
}
