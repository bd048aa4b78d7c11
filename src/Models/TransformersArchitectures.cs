using System.Text.Json;

namespace Selvedor.Models;

/// <summary>Identifies a built-in (SafeTensors) Transformers model family.</summary>
public enum TransformersFamily { Whisper, Ctc, Qwen3Asr }

/// <summary>
/// Recognition rules for built-in Transformers SafeTensors checkpoints: which family a built-in
/// (model_type, architectures) pair belongs to, the runtime/worker/catalog mapping per family,
/// and the load-time config validation that keeps models with custom code unsupported.
/// Every decision here derives from config.json alone. Pure classification: no file or inference work.
/// </summary>
public static class TransformersArchitectures
{
    public const string WhisperArchitecture = "WhisperForConditionalGeneration";
    public const string Qwen3AsrArchitecture = "Qwen3ASRForConditionalGeneration";
    public const string Qwen3AsrModelType = "qwen3_asr";

    /// <summary>
    /// Ordinal matching means "Whisper" with a capital letter is not recognized.
    /// </summary>
    public static IReadOnlySet<string> WhisperModelTypes { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "whisper" };

    /// <summary>
    /// CTC speech model types. Only built-in checkpoints; the head architecture is validated at load time.
    /// </summary>
    public static IReadOnlySet<string> CtcModelTypes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "wav2vec2", "wav2vec2-conformer", "wav2vec2-bert",
        "hubert", "wavlm", "data2vec-audio", "unispeech", "unispeech-sat", "sew", "sew-d",
    };

    /// <summary>
    /// Non-Transformers runtimes map to null. For every family, this is the inverse of RuntimeOf.
    /// </summary>
    public static TransformersFamily? FamilyOf(SpeechRuntime runtime) => runtime switch
    {
        SpeechRuntime.TransformersWhisper => TransformersFamily.Whisper,
        SpeechRuntime.TransformersCtc => TransformersFamily.Ctc,
        SpeechRuntime.TransformersQwen3Asr => TransformersFamily.Qwen3Asr,
        _ => null,
    };

    public static SpeechRuntime RuntimeOf(TransformersFamily family) => family switch
    {
        TransformersFamily.Whisper => SpeechRuntime.TransformersWhisper,
        TransformersFamily.Ctc => SpeechRuntime.TransformersCtc,
        TransformersFamily.Qwen3Asr => SpeechRuntime.TransformersQwen3Asr,
        _ => throw new ArgumentOutOfRangeException(nameof(family)),
    };

    /// <summary>The worker that serves a family.</summary>
    public static string WorkerName(TransformersFamily family) => family switch
    {
        TransformersFamily.Whisper => "whisper",
        TransformersFamily.Ctc => "ctc",
        TransformersFamily.Qwen3Asr => "qwen3_asr",
        _ => throw new ArgumentOutOfRangeException(nameof(family)),
    };

    /// <summary>The catalog name displayed for a family.</summary>
    public static string CatalogName(TransformersFamily family) => family switch
    {
        TransformersFamily.Whisper => "Transformers Whisper (safetensors)",
        TransformersFamily.Ctc => "Transformers CTC (safetensors)",
        TransformersFamily.Qwen3Asr => "Transformers Qwen3-ASR (safetensors)",
        _ => throw new ArgumentOutOfRangeException(nameof(family)),
    };

    /// <summary>
    /// Cheap classification from config.json's model_type and architectures.
    /// Null for anything that is not a supported built-in family (unrecognized model types,
    /// CTC model types without a *ForCTC head, Qwen3-ASR without its architecture).
    /// </summary>
    public static TransformersFamily? Classify(string? modelType, IReadOnlyCollection<string>? architectures)
    {
        if (modelType is null) return null;
        var architecturesList = architectures ?? Array.Empty<string>();
        if (WhisperModelTypes.Contains(modelType))
        {
            // An absent or empty architectures list still counts as Whisper. A non-empty list must
            // name WhisperArchitecture, so ["WhisperForAudioClassification"] alone classifies as
            // null.
            if (architecturesList.Count != 0
                && !architecturesList.Contains(WhisperArchitecture, StringComparer.Ordinal))
            {
                return null;
            }
            return TransformersFamily.Whisper;
        }
        if (CtcModelTypes.Contains(modelType)
            && architecturesList.Any(static name => name.Length > "ForCTC".Length
                && name.EndsWith("ForCTC", StringComparison.Ordinal)))
        {
            return TransformersFamily.Ctc;
        }
        // Unlike Whisper, Qwen3-ASR needs its architecture listed explicitly; an empty list yields
        // null.
        if (modelType == Qwen3AsrModelType && architecturesList.Contains(Qwen3AsrArchitecture, StringComparer.Ordinal))
        {
            return TransformersFamily.Qwen3Asr;
        }
        return null;
    }

    /// <summary>
    /// Validates that a checkpoint's config.json matches the family its runtime serves: the
    /// expected model_type, no custom-code declarations, and a *ForCTC head for CTC model
    /// types. Models that require remote code stay unsupported.
    /// </summary>
    public static void ValidateConfig(JsonElement config, TransformersFamily expected)
    {
        if (config.ValueKind != JsonValueKind.Object)
        {
            throw new NotSupportedException("The Transformers config must be a JSON object.");
        }
        // Any auto_map key is rejected, whatever its value (even null). This runs before
        // classification, so a model that needs custom code fails here even when its model_type is
        // built-in.
        if (config.TryGetProperty("auto_map", out _))
        {
            throw new NotSupportedException(
                "Transformers checkpoints that require custom repository code are not supported.");
        }
        // A model_type that is not a string is treated as missing, so Classify returns null and
        // the family check below throws.
        string? modelType = config.TryGetProperty("model_type", out var modelTypeElement)
            && modelTypeElement.ValueKind == JsonValueKind.String
            ? modelTypeElement.GetString()
            : null;
        List<string>? architectures = null;
        if (config.TryGetProperty("architectures", out var architecturesElement))
        {
            // A JSON null is treated like an empty list, which Whisper accepts. A non-array or a
            // non-string entry throws instead of being skipped.
            if (architecturesElement.ValueKind == JsonValueKind.Null)
            {
                architectures = new List<string>();
            }
            else if (architecturesElement.ValueKind != JsonValueKind.Array
                || architecturesElement.EnumerateArray().Any(static item => item.ValueKind != JsonValueKind.String))
            {
                throw new NotSupportedException("The Transformers config declares malformed architectures.");
            }
            else
            {
                architectures = architecturesElement.EnumerateArray()
                    .Select(static item => item.GetString()!).ToList();
            }
        }
        var actual = Classify(modelType, architectures);
        // Classify returning null always differs from expected here, so every unrecognized config
        // throws.
        if (actual != expected)
        {
            var message = expected switch
            {
                TransformersFamily.Whisper =>
                    "Only built-in Whisper Transformers checkpoints without custom code are supported.",
                TransformersFamily.Ctc =>
                    $"Only built-in CTC speech checkpoints "
                    + $"({string.Join(", ", CtcModelTypes.Order())}) with a *ForCTC head "
                    + "are supported.",
                _ =>
                    $"Only built-in Qwen3-ASR checkpoints ({Qwen3AsrModelType} with "
                    + $"{Qwen3AsrArchitecture}) are supported.",
            };
            throw new NotSupportedException(message);
        }
        // The layout check runs only after the family matches, so a wrong-family config gets the
        // family message first.
        if (expected == TransformersFamily.Qwen3Asr)
        {
            ValidateQwen3AsrLayout(config);
        }
    }

    /// <summary>
    /// Qwen3-ASR ships in two packages: the original release uses a thinker_config layout
    /// built-in loading cannot use, while the converted Transformers repositories carry
    /// audio_config and text_config objects. Only the converted layout is accepted.
    /// </summary>
    private static void ValidateQwen3AsrLayout(JsonElement config)
    {
        // This is checked before the sub-configs, so an original package gets this specific
        // message even if it also carries audio_config.
        if (config.TryGetProperty("thinker_config", out _))
        {
            throw new NotSupportedException(
                "This is the original Qwen3-ASR package layout, which built-in Transformers cannot load. "
                + "Use the converted Transformers repository instead (for example Qwen/Qwen3-ASR-0.6B-hf or "
                + "Qwen/Qwen3-ASR-1.7B-hf).");
        }
        // Both keys must be JSON objects; a null or scalar value fails the same way as a missing
        // key.
        foreach (var sub in new[] { "audio_config", "text_config" })
        {
            if (!config.TryGetProperty(sub, out var element) || element.ValueKind != JsonValueKind.Object)
            {
                throw new NotSupportedException(
                    $"The Qwen3-ASR config is missing its '{sub}' object; only the converted Transformers "
                    + "(-hf) layout is supported.");
            }
        }
    }
}
