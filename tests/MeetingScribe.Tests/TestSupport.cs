using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using MeetingScribe.Models;
using MeetingScribe.Services;

namespace MeetingScribe.Tests;

/// <summary>
/// Puts every file the services write under one temporary folder: on Linux LocalApplicationData
/// and ApplicationData follow XDG_DATA_HOME and XDG_CONFIG_HOME, set here before any test runs.
/// </summary>
public static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), $"meetingscribe-tests-{Guid.NewGuid():N}");

    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath answers "" for a folder that does not exist yet, so each is created.
        foreach (var (variable, folder) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config"), ("HOME", "home") })
        {
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(Root, folder)).FullName);
        }
    }

    /// <summary>A fresh folder under Root for one test's files.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs ffmpeg with the given arguments and fails the test on a non-zero exit.</summary>
    public static void Ffmpeg(string arguments)
    {
        var psi = new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -y " + arguments)
        {
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"ffmpeg {arguments} failed: {err}");
    }

    /// <summary>A 16 kHz mono 16-bit WAV of a sine tone (ffmpeg's lavfi source).</summary>
    public static string SineWav(string folder, double seconds, int frequency = 440)
    {
        var path = Path.Combine(folder, $"tone_{frequency}_{seconds}.wav");
        Ffmpeg($"-f lavfi -i \"sine=frequency={frequency}:duration={seconds}\" -ar 16000 -ac 1 -sample_fmt s16 \"{path}\"");
        return path;
    }
}

/// <summary>
/// Writes a tiny whisper.cpp model (legacy ggml format, f16) with fixed weights, ported from
/// ../shared/tiny_whisper_model.py: greedy decoding yields one segment of <see cref="Text"/> per
/// 30 s window.
/// </summary>
public static class TinyWhisperModel
{
    /// <summary>The vocabulary text of the one word token; "um" is a filler word.</summary>
    public const string Text = " um hello";

    private const int S = 16, V = 51864, AC = 1500, TC = 448, M = 80;
    private const int Eot = 50256, Beg = 50363, Ts = 1500;

    /// <summary>
    /// Writes the model as ggml-{modelName}.bin into the settings' model directory. Tests run in
    /// parallel, so an existing model is kept and a new one appears whole, by a rename.
    /// </summary>
    public static void WriteInto(ISettingsService settings, string modelName = "tiny")
    {
        var path = Path.Combine(settings.GetModelDirectory(), $"ggml-{modelName}.bin");
        if (File.Exists(path)) return;
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        Write(temp);
        File.Move(temp, path, overwrite: true);
    }

    public static void Write(string path)
    {
        using var f = new BinaryWriter(File.Create(path));
        void I(params int[] values) { foreach (var v in values) f.Write(v); }
        I(0x67676d6c, V, AC, S, 1, 1, TC, S, 1, 1, M, 1);
        I(M, 201);
        for (var i = 0; i < M * 201; i++) f.Write(0.01f);
        var word = Encoding.UTF8.GetBytes(Text);
        I(2, 1); f.Write((byte)' '); I(word.Length); f.Write(word);

        void T(string name, int[] ne, byte[]? data = null)
        {
            var n = ne.Aggregate(1, (a, b) => a * b);
            var half = name.EndsWith("weight") && ne.Length > 1;
            var b = Encoding.ASCII.GetBytes(name);
            I(ne.Length, b.Length, half ? 1 : 0); I(ne); f.Write(b);
            f.Write(data ?? new byte[n * (half ? 2 : 4)]);
        }

        var te = new byte[2 * S * V];
        void Row(int j, float v) => BitConverter.TryWriteBytes(te.AsSpan(2 * S * j, 2), (Half)v);
        for (var j = 0; j < V; j++) Row(j, -20);
        Row(1, 0); Row(Eot, 10); Row(Beg, -5); Row(Beg + Ts, 20);
        var lnBias = new byte[4 * S];
        BitConverter.TryWriteBytes(lnBias.AsSpan(0, 4), 1f);

        const string e = "encoder.", d = "decoder.";
        T(e + "positional_embedding", [S, AC]); T(e + "conv1.weight", [3, M, S]); T(e + "conv1.bias", [1, S]);
        T(e + "conv2.weight", [3, S, S]); T(e + "conv2.bias", [1, S]); T(e + "ln_post.weight", [S]); T(e + "ln_post.bias", [S]);
        T(d + "positional_embedding", [S, TC]); T(d + "token_embedding.weight", [S, V], te);
        T(d + "ln.weight", [S]); T(d + "ln.bias", [S], lnBias);

        void Block(string p, params string[] atts)
        {
            foreach (var a in atts)
            {
                T(p + a + "_ln.weight", [S]); T(p + a + "_ln.bias", [S]);
                foreach (var q in new[] { "query", "key", "value", "out" })
                {
                    T(p + a + "." + q + ".weight", [S, S]);
                    if (q != "key") T(p + a + "." + q + ".bias", [S]);
                }
            }
            T(p + "mlp_ln.weight", [S]); T(p + "mlp_ln.bias", [S]); T(p + "mlp.0.weight", [S, 4 * S]); T(p + "mlp.0.bias", [4 * S]);
            T(p + "mlp.2.weight", [4 * S, S]); T(p + "mlp.2.bias", [S]);
        }
        Block(e + "blocks.0.", "attn");
        Block(d + "blocks.0.", "attn", "cross_attn");
    }
}
