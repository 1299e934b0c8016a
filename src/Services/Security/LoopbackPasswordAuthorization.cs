using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using static GI_Subtitles.Common.Logger;

namespace GI_Subtitles.Services.Security;

/// <summary>
/// A failure of the loopback authentication protocol.
/// </summary>
public sealed class LoopbackAuthException : Exception
{
    public LoopbackAuthException(string message) : base(message) { }
    public LoopbackAuthException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// PBKDF2-HMAC-SHA256. Keys are derived by the platform's <c>Rfc2898DeriveBytes.Pbkdf2</c>; once that
/// throws a <see cref="CryptographicException"/>, a managed implementation takes over for the rest of
/// the process.
/// </summary>
internal sealed class Pbkdf2Sha256
{
    private const int HashSizeBytes = 32;   // SHA-256's output size

    /// <summary>The native derivation.</summary>
    internal delegate byte[] Derivation(byte[] password, byte[] salt, int iterations, int outputLength);

    private readonly Derivation _native;
    // Once a CryptographicException has been thrown by the native provider, every later call goes
    // straight to the managed path.
    private volatile bool _nativeFailed;

    internal Pbkdf2Sha256(Derivation native) => _native = native ?? throw new ArgumentNullException(nameof(native));

    /// <summary>The single shared instance, using the native derivation.</summary>
    public static Pbkdf2Sha256 Shared { get; } = new(NativeDerive);

    /// <summary>True once the native provider has thrown and the fallback has taken over.</summary>
    public bool UsesManagedFallback => _nativeFailed;

    /// <param name="password">The password bytes. The caller builds them; nothing here decodes them.</param>
    /// <exception cref="ArgumentNullException">A required input is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Iterations or length is not positive.</exception>
    public byte[] Derive(byte[] password, byte[] salt, int iterations, int outputLength)
    {
        if (!_nativeFailed)
        {
            try
            {
                // Only a CryptographicException switches providers; argument exceptions from the
                // native call reach the caller.
                return _native(password, salt, iterations, outputLength);
            }
            catch (CryptographicException ex)
            {
                // One warning, then the same parameters retried on the managed path below.
                _nativeFailed = true;
                Log.Warn(
                    $"PBKDF2: Windows key derivation failed (0x{ex.HResult:x8}: {ex.Message}); "
                    + "deriving the file keys in managed code from now on.");
            }
        }
        // Reached on every call after the first native failure, and on that failing call itself.
        return DeriveManaged(password, salt, iterations, outputLength);
    }

    // --- the two implementations --------------------------------------------------------------

    /// <summary>The native primitive.</summary>
    private static byte[] NativeDerive(byte[] password, byte[] salt, int iterations, int outputLength)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, outputLength);

    /// <summary>
    /// The RFC 8018 §5.2 loop, implemented with
    /// <see cref="IncrementalHash.CreateHMAC(HashAlgorithmName, byte[])"/>.
    /// </summary>
    internal static byte[] DeriveManaged(byte[] password, byte[] salt, int iterations, int outputLength)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(salt);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(iterations);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputLength);

        var derived = new byte[outputLength];
        // U_1 = PRF(P, salt || INT(i)); U_j = PRF(P, U_{j-1}); T_i = U_1 ^ ... ^ U_c; PRF = HMAC-SHA256 (RFC 8018 §5.2).
        Span<byte> u = stackalloc byte[HashSizeBytes];
        Span<byte> t = stackalloc byte[HashSizeBytes];
        Span<byte> block = stackalloc byte[4];
        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, password);
        try
        {
            // Ceiling division, so a partial last block still counts: 40 output bytes give 2
            // blocks, 32 give 1.
            int blocks = (outputLength + HashSizeBytes - 1) / HashSizeBytes;
            for (int i = 1; i <= blocks; i++)
            {
                // INT(i) is the block index as 4 big-endian bytes, so block 1 is 00 00 00 01.
                block[0] = (byte)(i >> 24);
                block[1] = (byte)(i >> 16);
                block[2] = (byte)(i >> 8);
                block[3] = (byte)i;
                hmac.AppendData(salt);
                hmac.AppendData(block);
                // GetHashAndReset leaves the HMAC keyed with the password, so one instance serves
                // every round and block.
                hmac.GetHashAndReset(u);
                u.CopyTo(t);
                // U_1 is already in t, so rounds start at 1; with one iteration T is just U_1.
                for (int j = 1; j < iterations; j++)
                {
                    hmac.AppendData(u);
                    hmac.GetHashAndReset(u);
                    for (int k = 0; k < HashSizeBytes; k++) t[k] ^= u[k];
                }
                int offset = (i - 1) * HashSizeBytes;
                // Only the last block can be cut short: for 40 bytes, block 2 copies 8 bytes to
                // offset 32.
                t[..Math.Min(HashSizeBytes, outputLength - offset)].CopyTo(derived.AsSpan(offset));
            }
            return derived;
        }
        finally
        {
            // u and t hold intermediate key material; they are cleared even when a round throws,
            // while the returned array is the caller's.
            CryptographicOperations.ZeroMemory(u);
            CryptographicOperations.ZeroMemory(t);
        }
    }
}
