/*
 * Transcribes audio files with the speech runtime a ModelOption names: whisper.cpp through
 * Whisper.net, Sherpa-ONNX Whisper on CPU, a llama.cpp server, or a transformers worker. One
 * semaphore serializes preload, unload, transcription and disposal. EnsureLoadedAsync keeps at
 * most one backend loaded. It identifies that backend by a key built from runtime, path, file name
 * and options, and it releases every other backend before loading a new one. TranscribeAsync loads
 * the model when needed, sends the audio to the matching backend and converts that backend's
 * output into TranscriptionResult segments.
 */
using System.Buffers.Binary;
using Selvedor.Models;
using NAudio.Wave;
using Whisper.net;

namespace Selvedor.Services;

public sealed class WhisperTranscriptionService(LlamaCppRuntime? llamaRuntime = null) : IModelRuntimeService, ITranscriptionService, IAsyncDisposable
{
    /// <summary>
    /// Single-permit gate. Every caller of EnsureLoadedAsync and ReleaseModel holds it, so the
    /// model fields below are never changed by two calls at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly TransformersWorker _transformers = new();
    private readonly LlamaCppServer _llama = new();
    private readonly LlamaCppRuntime _llamaRuntime = llamaRuntime ?? new LlamaCppRuntime();
    private WhisperFactory? _factory;
    private SherpaOnnx.OfflineRecognizer? _recognizer;
    /// <summary>
    /// Key of the model now in memory, or null when nothing is loaded. EnsureLoadedAsync compares
    /// against it to skip a reload.
    /// </summary>
    private string? _loadedKey;
    private bool _disposed;

    public InferenceOptions Options { get; set; } = new(false, 0);
    public string LoadedModelStatus { get; private set; } = "No model preloaded.";
    /// <summary>
    /// Reports the transformers worker's process id if it has one, otherwise the llama.cpp
    /// server's, otherwise this process's id.
    /// </summary>
    public int InferenceProcessId => _transformers.ProcessId ?? _llama.ProcessId ?? Environment.ProcessId;

    public async Task PreloadAsync(ModelOption model, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(model);
        await _gate.WaitAsync(cancellationToken);
        // Uses whatever Options holds at the moment the gate is acquired.
        try { await EnsureLoadedAsync(model, Options, cancellationToken); }
        finally { _gate.Release(); }
    }

    public async Task UnloadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        // Frees the in-process Whisper and Sherpa handles first, then unloads the out-of-process
        // backends.
        try { ReleaseModel(); await _transformers.UnloadAsync(cancellationToken); await _llama.UnloadAsync(cancellationToken); }
        finally { _gate.Release(); }
    }

    private async Task EnsureLoadedAsync(ModelOption model, InferenceOptions options, CancellationToken cancellationToken)
    {
        // All the checks below run before anything is released, so a rejected request leaves the
        // current model loaded.
        ObjectDisposedException.ThrowIf(_disposed, this);
        options.Validate();
        if (!Enum.IsDefined(model.Runtime)) throw new NotSupportedException("Unknown speech runtime.");
        if (!model.IsDownloaded) throw new FileNotFoundException("Download the complete model before preloading it.", model.LocalPath);
        if (model.Runtime == SpeechRuntime.SherpaOnnxWhisper && options.UseGpu)
            throw new NotSupportedException("This Sherpa-ONNX build is CPU-only. Choose a GGML GPU model or disable GPU acceleration.");

        // Because the options' string form is part of the key, changing for example UseGpu from
        // false to true gives a new key and forces a full reload of the same model.
        var key = $"{model.Runtime}|{model.LocalPath}|{model.FileName}|{options}";
        if (_loadedKey == key) return;
        // Everything is released before the new load starts. If that load then fails or is
        // cancelled, no model remains and _loadedKey stays null.
        ReleaseModel();
        await _transformers.UnloadAsync(cancellationToken);
        await _llama.UnloadAsync(cancellationToken);

        if (model.Runtime == SpeechRuntime.LlamaCpp)
        {
            var server = await _llamaRuntime.EnsureInstalledAsync(null, null, cancellationToken);
            // Needs at least two entries in ModelFiles; index 1 is passed ahead of index 0 as the
            // first path.
            var build = await _llama.LoadAsync(server, Path.Combine(model.LocalPath!, model.ModelFiles[1]), Path.Combine(model.LocalPath!, model.ModelFiles[0]), options.UseGpu, options.GpuDevice, cancellationToken);
            _loadedKey = key;
            LoadedModelStatus = model.FileName + " · llama.cpp " + build + " · ready in memory";
            return;
        }

        if (model.Runtime == SpeechRuntime.SherpaOnnxWhisper)
        {
            // The token only prevents the build from starting; it cannot stop it midway.
            // Cancellation is therefore checked again afterwards.
            var recognizer = await Task.Run(() => CreateSherpaRecognizer(model), cancellationToken);
            try { cancellationToken.ThrowIfCancellationRequested(); _recognizer = recognizer; _loadedKey = key; LoadedModelStatus = model.FileName + " · Sherpa-ONNX CPU · ready in memory"; }
            catch { recognizer.Dispose(); throw; }
            return;
        }

        // FamilyOf yields a family only for transformers-based runtimes; a null result falls
        // through to the next case.
        if (TransformersArchitectures.FamilyOf(model.Runtime) is { } family)
        {
            var device = await _transformers.LoadAsync(model.LocalPath!, options.UseGpu, options.GpuDevice, cancellationToken, family);
            _loadedKey = key;
            LoadedModelStatus = model.RepositoryId + " · PyTorch " + device + " · ready in memory";
            return;
        }

        // Every runtime not handled above goes to whisper.cpp. The GPU name is fetched only for
        // the status text.
        var gpuName = options.UseGpu ? await Task.Run(() => VulkanDeviceInfo.GetDeviceName(options.GpuDevice), cancellationToken) : null;
        var factory = await Task.Run(() => WhisperFactory.FromPath(model.LocalPath!, new WhisperFactoryOptions { UseGpu = options.UseGpu, GpuDevice = options.GpuDevice, DelayInitialization = false }), cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // If GPU was requested but the native library that loaded is not the Vulkan one, the
            // load is rejected rather than running on whatever did load.
            if (options.UseGpu && Whisper.net.LibraryLoader.RuntimeOptions.LoadedLibrary is not Whisper.net.LibraryLoader.RuntimeLibrary.Vulkan)
                throw new NotSupportedException("The Vulkan GPU runtime is unavailable. Install a compatible Vulkan graphics driver, or explicitly select CPU.");
            _factory = factory;
            _loadedKey = key;
            LoadedModelStatus = model.FileName + " · " + (options.UseGpu ? $"Vulkan GPU {options.GpuDevice}: {gpuName}" : "CPU") + " · ready in memory";
        }
        catch { factory.Dispose(); throw; }
    }

    /// <summary>
    /// Frees only in-process handles. Callers unload the transformers worker and the llama.cpp
    /// server themselves.
    /// </summary>
    private void ReleaseModel()
    {
        _factory?.Dispose(); _factory = null;
        _recognizer?.Dispose(); _recognizer = null;
        _loadedKey = null;
        LoadedModelStatus = "No model preloaded.";
    }

    public async ValueTask DisposeAsync()
    {
        // Waits without a token, so disposal runs after any operation in flight. A repeated call
        // returns early. If a step throws, _disposed stays false.
        await _gate.WaitAsync();
        try { if (_disposed) return; ReleaseModel(); await _transformers.DisposeAsync(); await _llama.DisposeAsync(); _disposed = true; }
        finally { _gate.Release(); }
    }

    public async Task<TranscriptionResult> TranscribeAsync(string audioPath, ModelOption model, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Loading happens inside the same gate hold as the transcription, so no other call can
            // swap the model between the two.
            await EnsureLoadedAsync(model, Options, cancellationToken);
            if (TransformersArchitectures.FamilyOf(model.Runtime) is { } family)
            {
                var job = await _transformers.TranscribeAsync(audioPath, cancellationToken);
                return new TranscriptionResult(job.Text, job.Segments.Select(s => new TranscriptSegment(s.Start, s.End, s.Text)).ToArray());
            }
            if (model.Runtime == SpeechRuntime.LlamaCpp)
            {
                var job = await _llama.TranscribeAsync(audioPath, cancellationToken);
                return new TranscriptionResult(job.Text, job.Segments.Select(s => new TranscriptSegment(s.Start, s.End, s.Text)).ToArray());
            }
            // EnsureLoadedAsync has just set _recognizer or _factory to match this runtime, which
            // is why the null-forgiving reads hold.
            return model.Runtime == SpeechRuntime.SherpaOnnxWhisper
                ? await Task.Run(() => TranscribeSherpaOnnxWhisper(audioPath, _recognizer!, cancellationToken), cancellationToken)
                : await TranscribeWhisperCppAsync(audioPath, _factory!, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    private static async Task<TranscriptionResult> TranscribeWhisperCppAsync(string audioPath, WhisperFactory factory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Builds a new processor for each call, with automatic language detection, and disposes it
        // when the call ends.
        using var processor = factory.CreateBuilder().WithLanguage("auto").Build();
        await using var audioStream = File.OpenRead(audioPath);
        var segments = new List<TranscriptSegment>();
        await foreach (var segment in processor.ProcessAsync(audioStream).WithCancellation(cancellationToken))
        {
            var text = segment.Text.Trim();
            // Segments whose text is blank after trimming are dropped. Times become seconds, so a
            // segment from 1.5 s to 3.25 s is stored as 1.5 and 3.25.
            if (text.Length > 0) segments.Add(new TranscriptSegment(segment.Start.TotalSeconds, segment.End.TotalSeconds, text));
        }
        // Joins the kept segment texts with single spaces, e.g. "Hello" and "world." give "Hello
        // world.".
        return new TranscriptionResult(string.Join(" ", segments.Select(segment => segment.Text)), segments);
    }

    private static SherpaOnnx.OfflineRecognizer CreateSherpaRecognizer(ModelOption model)
    {
        // Requires exactly three files, in the order encoder, decoder, tokens.
        if (model.LocalPath is null || model.ModelFiles.Count != 3)
            throw new InvalidOperationException("The selected Sherpa-ONNX model is missing its required model files.");
        var encoder = Path.Combine(model.LocalPath, model.ModelFiles[0]);
        var decoder = Path.Combine(model.LocalPath, model.ModelFiles[1]);
        var tokens = Path.Combine(model.LocalPath, model.ModelFiles[2]);
        if (!File.Exists(encoder) || !File.Exists(decoder) || !File.Exists(tokens))
            throw new FileNotFoundException("The selected Sherpa-ONNX model is incomplete.");

        var modelConfig = new SherpaOnnx.OfflineModelConfig();
        modelConfig.Whisper = new SherpaOnnx.OfflineWhisperModelConfig { Encoder = encoder, Decoder = decoder, Task = "transcribe", EnableTokenTimestamps = 1 };
        modelConfig.Tokens = tokens;
        // Uses half the logical processors, between 1 and 8. For example, 6 processors give 3, 24
        // give 8, and 1 gives 0, which is raised to 1.
        modelConfig.NumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 8);
        modelConfig.Provider = "cpu";
        var config = new SherpaOnnx.OfflineRecognizerConfig { ModelConfig = modelConfig, DecodingMethod = "greedy_search", MaxActivePaths = 4 };
        return new SherpaOnnx.OfflineRecognizer(config);
    }

    private static TranscriptionResult TranscribeSherpaOnnxWhisper(string audioPath, SherpaOnnx.OfflineRecognizer recognizer, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var reader = new WaveFileReader(audioPath);
        // No resampling or channel mixing is done here, so any other WAV format is refused.
        if (reader.WaveFormat.Encoding != WaveFormatEncoding.Pcm || reader.WaveFormat.BitsPerSample != 16 || reader.WaveFormat.Channels != 1 || reader.WaveFormat.SampleRate != 16000)
            throw new InvalidDataException("Sherpa-ONNX Whisper requires 16 kHz, mono, 16-bit PCM audio.");
        // The cap exists because the whole data chunk is read into a single byte array.
        if (reader.Length > int.MaxValue) throw new InvalidDataException("The audio recording is too large to process.");
        var raw = new byte[(int)reader.Length]; var read = 0;
        // Read can return fewer bytes than asked, so the loop repeats; a zero result ends it
        // early, leaving read smaller than raw.Length.
        while (read < raw.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count = reader.Read(raw, read, raw.Length - read);
            if (count == 0) break;
            read += count;
        }
        // Two bytes per sample; an odd trailing byte is ignored.
        var sampleCount = read / 2;
        var samples = new float[sampleCount];
        // Scales to roughly -1..1: -32768 becomes -1.0 and 16384 becomes 0.5.
        for (var i = 0; i < sampleCount; i++) samples[i] = BinaryPrimitives.ReadInt16LittleEndian(raw.AsSpan(i * 2, 2)) / 32768f;
        cancellationToken.ThrowIfCancellationRequested();
        using var stream = recognizer.CreateStream();
        stream.AcceptWaveform(16000, samples);
        recognizer.Decode(stream);
        cancellationToken.ThrowIfCancellationRequested();
        var result = stream.Result;
        // Length in seconds; 48000 samples give 3.0.
        var duration = sampleCount / 16000d;
        // Missing arrays are treated as empty so the token loop below can index them safely.
        var tokens = result.Tokens ?? []; var timestamps = result.Timestamps ?? []; var durations = result.Durations ?? [];
        var segments = new List<TranscriptSegment>();
        for (var i = 0; i < tokens.Length; i++)
        {
            var text = tokens[i];
            if (string.IsNullOrWhiteSpace(text)) continue;
            // Start is the token's timestamp clamped to 0..duration, or 0 when the timestamp is
            // absent or not finite.
            var start = i < timestamps.Length && float.IsFinite(timestamps[i]) ? Math.Clamp(timestamps[i], 0, duration) : 0;
            // End is start plus a positive duration if one exists, otherwise the next token's
            // timestamp, otherwise the clip end; it never falls before start. With start 1.2 and
            // duration 0.3 the end is 1.5; with no duration and next timestamp 1.6 it is 1.6.
            var end = i < durations.Length && float.IsFinite(durations[i]) && durations[i] > 0 ? Math.Clamp(start + durations[i], start, duration) :
                i + 1 < timestamps.Length && float.IsFinite(timestamps[i + 1]) ? Math.Clamp(timestamps[i + 1], start, duration) : duration;
            segments.Add(new TranscriptSegment(start, end, text));
        }
        // If no token gave a segment but text exists, one segment spans the whole clip.
        if (segments.Count == 0 && !string.IsNullOrWhiteSpace(result.Text))
            segments.Add(new TranscriptSegment(0, duration, result.Text.Trim()));
        return new TranscriptionResult(result.Text.Trim(), segments);
    }
}
