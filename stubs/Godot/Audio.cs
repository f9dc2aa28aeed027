// Stand-in for the Godot engine's C# API (GodotSharp 4.4.1): audio streams and players. WAV streams
// take their mix rate and length from the file's header; no sound is played.
namespace Godot;

public partial class AudioStream : Resource
{
    public virtual double GetLength() => 0;
}

public partial class AudioStreamWav : AudioStream
{
    public enum LoopModeEnum { Disabled, Forward, Pingpong, Backward }

    internal int Frames;

    public LoopModeEnum LoopMode { get; set; }
    public int LoopBegin { get; set; }
    public int LoopEnd { get; set; }
    public int MixRate { get; set; } = 44100;

    public override double GetLength() => (double)Frames / MixRate;
}

public partial class AudioStreamOggVorbis : AudioStream
{
    public bool Loop { get; set; }
}

public partial class AudioStreamMP3 : AudioStream
{
    public bool Loop { get; set; }
}

public partial class AudioStreamPlayer : Node
{
    public AudioStream Stream { get; set; }
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;
    public bool Autoplay { get; set; }
    public bool Playing { get; set; }

    /// <summary>A player with no stream stays silent, as in Godot.</summary>
    public void Play(float fromPosition = 0) => Playing = Stream != null;
}
