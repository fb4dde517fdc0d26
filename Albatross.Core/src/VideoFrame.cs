namespace Albatross.Core;

/// <summary>
/// Une image du flux vidéo, jamais découpée.
///
/// Sur une image clé, les jeux de paramètres (SPS/PPS) précèdent les NALs ; le reste
/// de l'image est au format AVCC (NALs préfixées par leur longueur sur 4 octets).
/// </summary>
public sealed record VideoFrame(
    bool                    Keyframe,
    IReadOnlyList<byte[]>   ParameterSets,
    byte[]                  Avcc)
{
    /// <summary>
    /// Layout: flag byte (1 = keyframe). On a keyframe it is followed by the set count and each set
    /// behind a 2-byte big-endian length. The AVCC bytes come last.
    /// </summary>
    public byte[] Serialize()
    {
        using var m = new MemoryStream();
        m.WriteByte((byte)(Keyframe ? 1 : 0));
        if (Keyframe)
        {
            m.WriteByte((byte)ParameterSets.Count);
            foreach (var ps in ParameterSets)
            {
                m.WriteByte((byte)(ps.Length >> 8));
                m.WriteByte((byte)(ps.Length & 0xFF));
                m.Write(ps);
            }
        }
        m.Write(Avcc);
        return m.ToArray();
    }

    public static VideoFrame? Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < 2) { return null; }
        var key = (data[0] & 1) != 0;
        var p = 1;
        var sets = new List<byte[]>();
        if (key)
        {
            // Byte 1 exists because of the length check above.
            int n = data[p++];
            for (int i = 0; i < n; i++)
            {
                if (p + 2 > data.Length) { return null; }
                int len = (data[p] << 8) | data[p + 1];
                p += 2;
                if (p + len > data.Length) { return null; }
                sets.Add(data.Slice(p, len).ToArray());
                p += len;
            }
        }
        // If no AVCC bytes are left after the sets, the frame is rejected.
        return p >= data.Length ? null : new VideoFrame(key, sets, data[p..].ToArray());
    }

    // ── convert vers/depuis le flux annexe-B du codec source ───────────

    /// <summary>
    /// Découpe un flux Annex-B en NALs sans leurs start codes, met de côté les SPS/PPS,
    /// ignore les AUD et réécrit le reste en AVCC.
    /// </summary>
    public static VideoFrame FromAnnexB(ReadOnlySpan<byte> annexB, bool keyframe)
    {
        var sets   = new List<byte[]>();
        using var media  = new MemoryStream();

        foreach (var nal in SplitAnnexB(annexB))
        {
            // Back-to-back start codes yield empty NALs, which are skipped here.
            if (nal.Length == 0) { continue; }
            var t = nal[0] & 0x1F;
            if (t is 7 or 8) { sets.Add(nal); continue; }   // SPS / PPS
            if (t == 9) { continue; }                       // AUD
            media.WriteByte((byte)(nal.Length >> 24));
            media.WriteByte((byte)(nal.Length >> 16));
            media.WriteByte((byte)(nal.Length >> 8));
            media.WriteByte((byte)nal.Length);
            media.Write(nal);
        }

        // A keyframe without SPS/PPS is stored as a non-keyframe. Sets found on a non-keyframe are
        // kept but never written out.
        return new VideoFrame(keyframe && sets.Count > 0, sets, media.ToArray());
    }

    /// <summary>Reconstruit le flux Annex-B : SPS/PPS d'abord sur une image clé, puis les NALs AVCC.</summary>
    public byte[] ToAnnexB()
    {
        using var m = new MemoryStream();
        if (Keyframe)
        {
            foreach (var ps in ParameterSets) { m.Write(StartCode); m.Write(ps); }
        }
        int p = 0;
        while (p + 4 <= Avcc.Length)
        {
            int len = (Avcc[p] << 24) | (Avcc[p + 1] << 16) | (Avcc[p + 2] << 8) | Avcc[p + 3];
            p += 4;
            // A first length byte of 0x80 or more makes len negative. That ends the loop, like a
            // zero or overrunning length.
            if (len <= 0 || p + len > Avcc.Length) { break; }
            m.Write(StartCode);
            m.Write(Avcc, p, len);   // forward aucune copie intermediaire
            p += len;
        }
        return m.ToArray();
    }

    public static List<byte[]> SplitAnnexB(ReadOnlySpan<byte> data)
    {
        var nals = new List<byte[]>();
        int start = -1, i = 0;
        // Bytes before the first 00 00 01 are dropped. A 4-byte start code leaves its extra zero
        // on the previous NAL, and Trim removes it.
        while (i + 2 < data.Length)
        {
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)      // start code de 3 ou 4 octets
            {
                if (start >= 0) { nals.Add(Trim(data.Slice(start, i - start))); }
                i += 3;
                start = i;
            }
            else { i++; }
        }
        // Nothing is added when the data ends right after a start code.
        if (start >= 0 && start < data.Length) { nals.Add(Trim(data[start..])); }
        return nals;
    }

    // ── divers ─────────────────────────────────────────────────────────

    private static readonly byte[] StartCode = { 0, 0, 0, 1 };

    /* Retire les octets nuls en fin de NAL. */
    internal static byte[] Trim(ReadOnlySpan<byte> nal)
    {
        int n = nal.Length;
        while (n > 0 && nal[n - 1] == 0) { n--; }
        return nal[..n].ToArray();
    }
}
