/*
 * Holds a user's subscription and usage record read from snake_case JSON through the
 * System.Text.Json property names, with defaults that stand when a field is absent. Read-only
 * properties turn the raw tier, character counts and reset timestamp into display text and feature
 * flags. The tier string drives both the audio quality label and the streaming flag.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace elvezo.ViewModels.Tools
{
    public class UserSubscriptionModel
    {
        [JsonPropertyName("tier")]
        public string Tier { get; set; } = "Free";

        [JsonPropertyName("character_count")]
        public int CharacterCount { get; set; } = 0;

        [JsonPropertyName("character_limit")]
        public int CharacterLimit { get; set; } = 0;

        [JsonPropertyName("can_extend_character_limit")]
        public bool CanExtendCharacterLimit { get; set; } = false;

        [JsonPropertyName("allowed_to_extend_character_limit")]
        public bool AllowedToExtendCharacterLimit { get; set; } = false;

        [JsonPropertyName("next_character_count_reset_unix")]
        public long NextCharacterCountResetUnix { get; set; } = 0;

        [JsonPropertyName("voice_limit")]
        public int VoiceLimit { get; set; } = 0;

        [JsonPropertyName("professional_voice_limit")]
        public int ProfessionalVoiceLimit { get; set; } = 0;

        [JsonPropertyName("can_extend_voice_limit")]
        public bool CanExtendVoiceLimit { get; set; } = false;

        [JsonPropertyName("can_use_instant_voice_cloning")]
        public bool CanUseInstantVoiceCloning { get; set; } = false;

        [JsonPropertyName("can_use_professional_voice_cloning")]
        public bool CanUseProfessionalVoiceCloning { get; set; } = false;

        [JsonPropertyName("currency")]
        public string Currency { get; set; } = "USD";

        public string FormattedTier
        {
            // Falls back to "Free" when the JSON sets the tier to null or an empty string, which
            // replaces the initializer's default.
            get { return !string.IsNullOrEmpty(Tier) ? Tier : "Free"; }
        }

        public string FormattedUsage
        {
            // N0 adds thousands separators and no decimals using the current culture, so 12345 and
            // 100000 give "12,345/100,000 chars" in en-US.
            get { return $"{CharacterCount:N0}/{CharacterLimit:N0} chars"; }
        }

        public string FormattedResetDate
        {
            get
            {
                // Zero is also the value when the field is missing, so an absent reset time shows
                // "Unknown".
                if (NextCharacterCountResetUnix <= 0) return "Unknown";
                // The seconds are read as UTC and shifted to the machine's local zone, so the
                // shown day can differ from the UTC day near midnight.
                DateTime resetDate = DateTimeOffset.FromUnixTimeSeconds(NextCharacterCountResetUnix).DateTime.ToLocalTime();
                return resetDate.ToString("MMM d, yyyy");
            }
        }

        public string AudioQualityTier
        {
            get
            {
                if (string.IsNullOrEmpty(Tier)) return "";
                // Lowercasing makes the tier match case-insensitive, so "Pro" and "PRO" both match
                // "pro".
                string t = Tier.ToLowerInvariant();
                if (t == "free" || t == "starter") return "44.1kHz 128kbps mp3";
                if (t == "creator") return "44.1kHz 192kbps mp3";
                if (t == "pro" || t == "enterprise") return "44.1kHZ PCM wav";
                // A non-empty but unlisted tier gives "(Unknown)", while an empty tier gives an
                // empty string.
                return "(Unknown)";
            }
        }

        public bool HasHighQualityStreaming
        {
            get
            {
                if (string.IsNullOrEmpty(Tier)) return false;
                string t = Tier.ToLowerInvariant();
                // These are the same two tiers mapped to wav output above, so adding a tier means
                // updating both properties.
                return t == "pro" || t == "enterprise";
            }
        }

        [JsonPropertyName("available_models")]
        public List<string> AvailableModels { get; set; } = new List<string>();
    }
}
