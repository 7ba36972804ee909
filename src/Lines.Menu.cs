/*
 * Registers the English and Chinese text of the settings menu. This includes the title and footer,
 * six tab labels ui_t0 to ui_t5, language and key-binding hints, AI status lines, three ui_m*
 * modes, test-button states, ui_h_* failure hints, the chat prompt, the save button and
 * quick-setup notes. Unlike the dialogue keys, each value here is a single string with no '|'
 * alternatives. Only ui_foot and ui_t_played take an indexed argument.
 */
namespace PetCompanion;
internal static partial class Lines { internal static void RegisterMenu() {
 // ui_ai_off, ui_ai_setup, ui_ai_nokey and ui_ai_ready read as four exclusive states: off, on with
 // an empty URL or model, on without a key, and on and ready. ui_h_other ends with a colon, so by
 // its wording it serves as a prefix for the server's own reply text.
 Lang.Merge("en",new[]{
 "ui_title","Pet Companion",
 "ui_foot","{0} or Esc closes the menu. Changes are saved when it closes.",
 "ui_t0","Pet","ui_t1","Movement","ui_t2","AI Brain","ui_t3","Voice","ui_t4","Behavior","ui_t5","Keys",
 "ui_lang","Language","ui_lang_d","Auto follows the game language.",
 "ui_keys_d","Click a key, then press the new one. Esc cancels, Backspace clears.",
 "ui_press","Press a key...","ui_none","Not set",
 "ui_ai_title","AI pet","ui_ai_sub","Let a language model decide what the pet says and does.",
 "ui_ai_off","Off. The pet uses its built-in lines.",
 "ui_ai_setup","On, but the URL or model is empty",
 "ui_ai_nokey","On, no API key set",
 "ui_ai_ready","On and ready",
 "ui_stt","Speech to text (talk to the pet)",
 "ui_tts","Cloud voice (text to speech)",
 "ui_m0","Talk only","ui_m1","Key events","ui_m2","All events",
 "ui_t_btn","Test","ui_t_idle","Not tested yet","ui_t_run","Testing","ui_t_ok","Works",
 "ui_t_llm","Test the model","ui_t_stt","Test speech to text","ui_t_tts","Test the voice",
 "ui_t_say","Hello, I am your pet!","ui_t_played","Works, playing a {0} s clip","ui_t_builtin","No cloud voice address set, the game's built-in voice is used",
 "ui_h_empty","The address or the model name is empty",
 "ui_h_key","The API key is wrong, missing or has no permission",
 "ui_h_url","Not found: check the address (and the model name)",
 "ui_h_model","The server rejected the request: check the model name",
 "ui_h_pay","The account has no balance","ui_h_rate","Too many requests, wait a moment",
 "ui_h_server","The server has a problem, try again later",
 "ui_h_time","No answer in time: check the address or your network",
 "ui_h_net","Cannot reach the server: check the address or your network",
 "ui_h_other","Failed. The server said:",
 "ui_chat","Say to pet","ui_chat_d","Enter to send, Esc to close",
 "ui_save","Save settings","ui_saved","Saved","ui_save_d","Write all settings to the config file now. They are also saved when the menu closes.",
 "ui_p_llm","Quick setup: pick a service","ui_p_voice","Quick setup",
 "ui_p_key","Picking a service fills in the address and model only. Enter your own API key below.",
 "ui_p_own","This service needs its own API key. Enter it below.",
 });
// The Chinese block supplies every key of the English block above. {0} keeps its role in ui_foot
// as the closing key and in ui_t_played as the clip length in seconds.
Lang.Merge("zh",new[]{
 "ui_title","宠物伙伴",
 "ui_foot","按 {0} 或 Esc 关闭菜单。关闭时自动保存。",
 "ui_t0","宠物","ui_t1","移动","ui_t2","AI 大脑","ui_t3","声音","ui_t4","行为","ui_t5","按键",
 "ui_lang","语言","ui_lang_d","自动 = 跟随游戏语言。",
 "ui_keys_d","点一下按键框，再按下新的按键。Esc 取消，Backspace 清除。",
 "ui_press","请按键...","ui_none","未设置",
 "ui_ai_title","AI 宠物","ui_ai_sub","让大模型决定宠物说什么、做什么。",
 "ui_ai_off","已关闭，宠物使用内置台词",
 "ui_ai_setup","已开启，但接口地址或模型名为空",
 "ui_ai_nokey","已开启，未填 API Key",
 "ui_ai_ready","已开启，可以使用",
 "ui_stt","语音转文字（和宠物说话）",
 "ui_tts","云端语音（文字转语音）",
 "ui_m0","只回答我","ui_m1","关键事件","ui_m2","所有事件",
 "ui_t_btn","测试","ui_t_idle","还没有测试","ui_t_run","测试中","ui_t_ok","正常",
 "ui_t_llm","测试大模型","ui_t_stt","测试语音转文字","ui_t_tts","测试语音",
 "ui_t_say","你好，我是你的宠物！","ui_t_played","正常，正在播放 {0} 秒的语音","ui_t_builtin","没有填云端语音地址，使用游戏自带语音",
 "ui_h_empty","地址或模型名是空的",
 "ui_h_key","API Key 不对、没填，或没有权限",
 "ui_h_url","找不到：检查地址（以及模型名）",
 "ui_h_model","服务器拒绝了请求：检查模型名",
 "ui_h_pay","账户没有余额","ui_h_rate","请求太频繁，稍等一会儿",
 "ui_h_server","服务器出问题了，稍后再试",
 "ui_h_time","等了太久没有回应：检查地址或网络",
 "ui_h_net","连不上服务器：检查地址或网络",
 "ui_h_other","失败了。服务器返回：",
 "ui_chat","对宠物说","ui_chat_d","回车发送，Esc 关闭",
 "ui_save","保存配置","ui_saved","已保存","ui_save_d","立即把所有设置写入配置文件。关闭菜单时也会自动保存。",
 "ui_p_llm","快速设置：选一个服务商","ui_p_voice","快速设置",
 "ui_p_key","选服务商只会填好地址和模型，API Key 需要在下面自己填。",
 "ui_p_own","这个服务需要单独的 API Key，请在下面填写。",
 });
}}
