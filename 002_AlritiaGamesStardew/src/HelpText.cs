/*
 * Holds the in-game help as data. About returns the mod's description. Questions is a list of
 * eleven question-and-answer entries, kept in the order written. They cover chatting, cost,
 * whether promised items are real, memory across saves, gifts, the memory viewer, meetings, the
 * daily friendship limit, choosing a model, villagers from other mods, and where messages go.
 * Every string here comes from a Talk.Text call given the English text first and the Chinese text
 * second. Nothing is cached, so each read of About, Q or A calls Talk.Text again and returns
 * whatever it picks at that moment.
 */
namespace Alritia.Games.Stardew;

/// <summary>问答式的帮助，一问一答。</summary>
internal static class HelpText
{
    /// <summary>「关于」那一条：模组名，下面跟一段说明。每种语言一份，界面语言变了下次打开就是新的。</summary>
    public static string About() => Talk.Text(
        "Alritia is a platform for AI characters. This mod uses its engine for what villagers say and remember; whether something is handed over, or a meeting happens, is decided by the game's own rules. Sign in with a Alritia account to play: free mushies come with it every month.",
        "Alritia 是一个 AI 角色平台。这个模组用 Alritia 的引擎来决定村民说什么、记得什么；东西给不给、约会作不作数，按游戏自己的规则来。用 Alritia 账号登录就能玩，每个月都有免费蘑菇币。");

    /// <summary>每种语言各写一份，Q 和 A 每次调用时按当前游戏语言取文字。</summary>
    public static readonly Item[] Questions =
    [
        new Item
        {
            // Q and A are lambdas rather than strings, so the Talk.Text call inside runs each time
            // a caller invokes them, not once when the static array is first built. Every entry
            // below uses the same English-then-Chinese argument order, and each answer sits
            // directly under its question.
            Q = () => Talk.Text("How do I talk to someone?", "怎么和村民聊天？"),
            A = () => Talk.Text("Walk up to a villager and press Q (you can change the key in these settings). Type what you want to say and press Enter, or pick one of the three replies they suggest. Choose Goodbye to end the conversation.",
                "走到村民面前按 Q（聊天键可以在这里改），打字说话，按回车说出口；也可以直接点她给的三个建议回复。选「告辞」结束对话。"),
        },
        new Item
        {
            Q = () => Talk.Text("Does it cost anything?", "要花钱吗？"),
            A = () => Talk.Text("Two ways. With your Alritia account, conversations use mushies, about 1 per reply on the default model; new accounts and every month come with free ones, no API key needed. Or pick a provider in these settings (DeepSeek, OpenAI, OpenRouter...) and paste your own API key: you pay that provider directly, and no mushies are used.",
                "两种都行。用 Alritia 账号的话按蘑菇币算，默认模型一句回复大约 1 个；新账号和每个月都有免费的，不用找 API Key。也可以在设置里选服务商（DeepSeek、OpenAI、OpenRouter……），粘贴你自己的 API Key：直接付给那家服务商，不用蘑菇币。"),
        },
        new Item
        {
            Q = () => Talk.Text("Are the things they give me real?", "她给我的东西是真的吗？"),
            A = () => Talk.Text("Yes. Items, gold and plans to meet are carried out by the game, and only when your friendship allows it: someone you barely know won't hand you money. If a line promises something the game didn't do, a note on screen tells you, and they know it didn't happen.",
                "是真的。东西、金币和约会都由游戏执行，而且要好感够才行：刚认识的人不会给你钱。如果台词里答应了、游戏却没执行，屏幕上会提示，她自己也知道没给成。"),
        },
        new Item
        {
            Q = () => Talk.Text("Do they remember what I said? What about loading a save?", "她记得我说过的话吗？读档会怎样？"),
            A = () => Talk.Text("They remember your conversations in this save. The memory is saved with the game, so loading an older save takes them back to what they knew then.",
                "记得，记忆跟着这个存档走。存档时一起存下，读旧档的话，她只记得那个存档之前的事。"),
        },
        new Item
        {
            Q = () => Talk.Text("How do I give a gift?", "怎么送礼？"),
            A = () => Talk.Text("In a conversation pick (Give a gift...), or the button next to the text box, and click something in your backpack. The game's own rules decide what it's worth: what they love, their birthday, two gifts a week. Then they tell you what they think of it.",
                "聊天时选「（送礼……）」，或者点输入框旁边的「送礼……」，在背包里点一样东西。值多少好感按游戏自己的规矩算：喜不喜欢、是不是生日、一周两次。然后她会当面说她觉得怎么样。"),
        },
        new Item
        {
            Q = () => Talk.Text("Can I see what they remember?", "能看她记得什么吗？"),
            A = () => Talk.Text("Settings > What they remember. Pick a villager to see your conversations in this save, newest first, with the game's dates.",
                "设置 › 她们记得的事，点一个村民，就能看到这个存档里你们聊过的话，最新的在前面，日期是游戏里的日子。"),
        },
        new Item
        {
            Q = () => Talk.Text("How do plans to meet work?", "约会怎么算？"),
            A = () => Talk.Text("When a villager agrees to meet, a note shows the time and place. Go there around that hour and they'll be waiting and speak first. Miss it by two hours and they go home, and bring it up the next time you talk.",
                "她答应以后，左下角会提示时间和地点。到点去那里，她会在那等你、先开口。迟到两个小时她就回去了，下次见面会跟你提这件事。"),
        },
        new Item
        {
            Q = () => Talk.Text("Why does friendship grow slowly?", "好感为什么涨得慢？"),
            A = () => Talk.Text("Talking can change friendship by a limited amount each day (60 points by default, as much as saying hello on three days). You can raise or remove the limit in these settings. Gifts and quests work as usual.",
                "每天靠聊天涨的好感有上限，默认 60 点，相当于正常打招呼三天。可以在设置里调高或者不限。送礼和任务照常算。"),
        },
        new Item
        {
            Q = () => Talk.Text("How do I change the model?", "怎么换模型？"),
            A = () => Talk.Text("Settings > Model. The list is the same as on aichat.example, with the free ones marked. \"My default\" uses whatever you picked on the website.",
                "设置 › 模型。列表和 aichat.example 上一样，免费的会标出来。选「跟随我在 aichat.example 的默认」就用你在网站上选的那个。"),
        },
        new Item
        {
            Q = () => Talk.Text("Can I talk to villagers from other mods?", "能和其他 mod 加的村民聊吗？"),
            A = () => Talk.Text("Yes. Each villager's personality, birthday, gift tastes and sample lines are read from your own game when you talk to them, so villagers added by other mods work too.",
                "可以。每个村民的性格、生日、喜好和原版台词，都是聊天时从你装的游戏里读的，所以别的 mod 加的村民也能聊。"),
        },
        new Item
        {
            Q = () => Talk.Text("Where do my messages go?", "聊天内容会发到哪？"),
            A = () => Talk.Text("What you type is sent to Alritia to write the villager's reply, together with what the game tells them (time, place, friendship). The conversation is kept under your account for this save's memory.",
                "你打的字会发到 Alritia 生成村民的回答，同时发过去的还有游戏告诉她的信息（时间、地点、好感）。对话记在你的账号下，作为这个存档的记忆。"),
        },
    ];

    /// <summary>
    /// A bare holder for one help entry: two delegates and nothing else. It has no constructor or
    /// checks, so an Item created without setting Q and A leaves them null, and invoking them would
    /// throw. Every entry in Questions sets both in its object initializer.
    /// </summary>
    public sealed class Item
    {
        /// <summary>
        /// Returns the question line. It is public and writable, so the readonly on Questions fixes
        /// only the array reference, not what each entry returns.
        /// </summary>
        public Func<string> Q;
        /// <summary>
        /// Returns the answer to the question in Q, built by the same kind of Talk.Text call.
        /// </summary>
        public Func<string> A;
    }
}
