using StardewValley;

namespace Alritia.Games.Stardew;

/// <summary>The chat services a player can bring their own key for, all answering
/// in OpenAI's /chat/completions shape.</summary>
internal static class Providers
{
    public const string Alritia = "Alritia";

    public sealed class Provider
    {
        /// <summary>
        /// Of matches this exactly and case-sensitively, so renaming an Id orphans configs that
        /// saved the old one.
        /// </summary>
        public string Id;          // stored in the config
        public string En, Zh;      // names
        public string Label => Zh != null ? Talk.Text(En, Zh) : En;
        public string Url;         // OpenAI-compatible base, "…/v1"
        public string KeysPage;    // where they sign in and cut a key
        public string DefaultModel;
        public string[] Models = Array.Empty<string>();
        /// <summary>
        /// OpenRouter and Anthropic set this off and carry their own Models list.
        /// </summary>
        public bool Lists = true;
    }

    public static readonly Provider[] All = {
        new() { Id = "DeepSeek", En = "DeepSeek", Url = "https://api.deepseek.com/v1", KeysPage = "https://platform.deepseek.com/api_keys", DefaultModel = "deepseek-chat" },
        new() { Id = "OpenAI", En = "OpenAI", Url = "https://api.openai.com/v1", KeysPage = "https://platform.openai.com/api-keys", DefaultModel = "gpt-5-mini" },
        new() { Id = "OpenRouter", En = "OpenRouter", Url = "https://openrouter.ai/api/v1", KeysPage = "https://openrouter.ai/keys", DefaultModel = "deepseek/deepseek-v4.1-flash",
            Lists = false,
            Models = new[] { "deepseek/deepseek-v4.1-flash", "google/gemini-3.8-flash", "qwen/qwen3.8-flash",
                "z-ai/glm-5.3-flash", "moonshotai/kimi-k3", "anthropic/claude-sonnet-5" } },
        new() { Id = "Google", En = "Google Gemini", Url = "https://generativelanguage.googleapis.com/v1beta/openai", KeysPage = "https://aistudio.google.com/apikey", DefaultModel = "gemini-3.8-flash" },
        new() { Id = "Anthropic", En = "Anthropic Claude", Url = "https://api.anthropic.com/v1", KeysPage = "https://console.anthropic.com/settings/keys", DefaultModel = "claude-haiku-5-5", Lists = false,
            Models = new[] { "claude-haiku-5-5", "claude-sonnet-5-5" } },
        new() { Id = "xAI", En = "xAI Grok", Url = "https://api.x.ai/v1", KeysPage = "https://console.x.ai", DefaultModel = "grok-4-fast" },
        new() { Id = "Moonshot", En = "Kimi", Url = "https://api.moonshot.cn/v1", KeysPage = "https://platform.moonshot.cn/console/api-keys", DefaultModel = "kimi-k3" },
        new() { Id = "SiliconFlow", En = "SiliconFlow", Zh = "硅基流动", Url = "https://api.siliconflow.cn/v1", KeysPage = "https://cloud.siliconflow.cn/account/ak", DefaultModel = "deepseek-ai/DeepSeek-V3" },
        new() { Id = "Ollama", En = "Ollama (on this PC)", Zh = "Ollama（本机）", Url = "http://localhost:11434/v1", DefaultModel = "" },
        new() { Id = "Custom", En = "Custom (OpenAI-compatible)", Zh = "自定义（兼容 OpenAI）", Url = "", DefaultModel = "" },    // needs its own address
    };

    public static Provider Of(string id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>Where chats actually go right now, or null when the configured provider is unknown.</summary>
    public static OwnKeyApi ApiFor(ValleyConfig c)
    {
        var p = Of(c.Provider);
        if (p == null) return null;
        // Only Custom uses the configured address; every other provider ignores c.ApiUrl.
        var url = p.Id == "Custom" ? c.ApiUrl : p.Url;
        // A blank model falls back to the default, which is "" for Ollama and Custom, so those
        // need OwnModel set.
        var model = string.IsNullOrWhiteSpace(c.OwnModel) ? p.DefaultModel : c.OwnModel;
        return new OwnKeyApi { Url = url, Key = c.ApiKey, Model = model };
    }

    /// <summary>First few and last few of the key — enough to tell two keys apart
    /// when something goes wrong, never all of it on screen or in a log.</summary>
    public static string Masked(string key)
    {
        // A blank key masks to null.
        if (string.IsNullOrWhiteSpace(key)) return null;
        key = key.Trim();
        // Keys over 8 characters keep 3 in front and 4 at the end: "sk-abcdef123456" shows as
        // "sk-…3456". Shorter keys show only dots, since 7 of 8 characters would be nearly the
        // whole key.
        return key.Length > 8 ? key[..3] + "…" + key[^4..] : "••••";
    }
}
