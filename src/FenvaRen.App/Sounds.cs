using System;
using System.IO;
using System.Media;
using System.Text;

namespace FenvaRen.App;

/// <summary>Three cues that can be heard across a lobby. A bright rising two-note plays for an
/// accepted scan, a low double buzz for a refusal, and two quiet equal notes for a scan that was
/// ignored. The cues are synthesised once and kept in memory. A machine without audio simply
/// stays silent.</summary>
static class Sounds
{
    /// <summary>The bright rising two-note of an accepted scan.</summary>
    private static readonly SoundPlayer accepted = Make((660, 110), (990, 190));

    /// <summary>Two equal notes for a scan that was ignored.</summary>
    private static readonly SoundPlayer ignored = Make((520, 120), (0, 70), (520, 120));

    /// <summary>A descending double buzz for a refusal, low enough not to sound like good news.</summary>
    private static readonly SoundPlayer refused = Make((300, 180), (190, 330));

    public static void Play(string tone)
    {
        try
        {
            (tone == "accepted" ? accepted : tone == "refused" ? refused : ignored).Play();
        }
        catch
        {
            // A machine without audio stays silent rather than failing.
        }
    }

    /// <summary>Notes as little WAV files held in memory. Each note has gain ramps at both ends so
    /// it never clicks. A zero frequency is a pause.</summary>
    private static SoundPlayer Make(params (int hz, int ms)[] notes)
    {
        const int rate = 22050;
        var data = new MemoryStream();
        using (var pcm = new BinaryWriter(data, Encoding.ASCII, leaveOpen: true))
        {
            foreach (var (hz, ms) in notes)
            {
                var frames = rate * ms / 1000;
                for (var i = 0; i < frames; i++)
                {
                    var gain = Math.Min(1.0, Math.Min(i, frames - i) / 200.0);
                    pcm.Write((short)(hz == 0 ? 0 : Math.Sin(2 * Math.PI * hz * i / rate) * 12000 * gain));
                }
            }
        }
        var wave = new MemoryStream();
        using (var riff = new BinaryWriter(wave, Encoding.ASCII, leaveOpen: true))
        {
            riff.Write("RIFF".ToCharArray());
            riff.Write(36 + (int)data.Length);
            riff.Write("WAVEfmt ".ToCharArray());
            riff.Write(16); riff.Write((short)1); riff.Write((short)1);
            riff.Write(rate); riff.Write(rate * 2); riff.Write((short)2); riff.Write((short)16);
            riff.Write("data".ToCharArray());
            riff.Write((int)data.Length);
            riff.Write(data.ToArray());
        }
        wave.Position = 0;
        var player = new SoundPlayer(wave);
        try { player.Load(); }
        catch { /* no audio device or an unusable route: the cue stays silent, nothing fails */ }
        return player;
    }
}
