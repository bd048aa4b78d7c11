namespace Selvedor.Models;

 /// <summary>
 /// Selects which runtime to use for transcription.
 /// </summary>
 public enum SpeechRuntime
 {
     OpenAiWhisper,

     VibeVoiceAsr,

     VibeVoiceAsrHfTorch,

     VibeVoiceAsrQ4,

     TransformersWhisper,

     TransformersCtc,

     TransformersQwen3Asr,
 }

 public static class SpeechRuntimeExtensions
 {
     /// <summary>
     /// True only for the three Transformers members; every other runtime returns false.
     /// </summary>
     public static bool IsTransformers(this SpeechRuntime runtime) =>
         runtime is SpeechRuntime.TransformersWhisper or SpeechRuntime.TransformersCtc or SpeechRuntime.TransformersQwen3Asr;
 }
