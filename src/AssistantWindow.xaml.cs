/*
 * Runs a chat window that answers questions either through a remote completion call or through
 * local rule answers. It uses the remote call only when the saved settings have a key that
 * unprotects to a non-empty string. Each question and its answer go into Messages, which the list
 * shows, and into _history, which is passed whole to the remote call. A busy flag blocks a second
 * send while one is running. A token that is cancelled when the window closes ends any remote call
 * still in flight. Settings can be edited and saved, and tagged buttons hand off to the launcher's
 * diagnostic actions.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace IxmeTia {
    // 完全由启动器控制的 AI 管家窗口；远程模式下请求仅在用户主动发送时进行。
    public partial class AssistantWindow : Window {
        /// <summary>
        /// Bound as ChatList's ItemsSource in the constructor, so every Add or Clear shows up in
        /// the chat list.
        /// </summary>
        public ObservableCollection<ChatBubble> Messages { get; } = new();

        private readonly AssistantContext _context;
        private readonly AssistantActions _actions;
        /// <summary>
        /// Cancelled from the Closed handler and passed to the remote call. Closing mid-request
        /// then raises OperationCanceledException, which the fallback filter in SendAsync catches.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        /// <summary>
        /// The conversation sent to the remote model, as (User, Text) pairs in send order. It is
        /// kept apart from Messages so the greeting and the cleared-chat notice are never sent as
        /// turns.
        /// </summary>
        private readonly List<(bool User, string Text)> _history = new();
        private AssistantSettings _settings;
        /// <summary>
        /// Set before the first await in SendAsync, so a second Ctrl+Enter, quick question or Send
        /// click is dropped until the answer arrives.
        /// </summary>
        private bool _busy;

        internal AssistantWindow(AssistantContext context, AssistantActions actions) {
            InitializeComponent();
            _context = context;
            _actions = actions;
            // Loaded once here and replaced only by SaveSettingsClicked.
            _settings = AssistantService.LoadSettings();
            ChatList.ItemsSource = Messages;
            Closed += (_, _) => _lifetime.Cancel();
            InputBox.PreviewKeyDown += InputBoxPreviewKeyDown;
            EndpointBox.Text = _settings.Endpoint;
            ModelBox.Text = _settings.Model;
            KeyStatusText.Text = _settings.HasKey ? "已保存 API Key（DPAPI 加密）" : "未配置 Key，使用本地规则模式";
            ContextText.Text = context.Text;
            Messages.Add(new ChatBubble(false,
                "你好，我是方境 AI 管家。" + (_settings.HasKey ? "已启用远程 AI（配置了 API Key）。" : "当前使用本地规则模式，可直接问崩溃、卡顿、Mod 冲突等问题。") +
                "\n上方快捷工具可以直接执行诊断。", false));
            ScrollChatToEnd();
        }

        private void InputBoxPreviewKeyDown(object sender, KeyEventArgs e) {
            // Fires on Ctrl+Enter, including when Shift or Alt is also held. Marking the event
            // handled stops the key from reaching the text box; plain Enter is left to the box.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0) {
                e.Handled = true;
                _ = SendAsync();
            }
        }

        private void ScrollChatToEnd() {
            // Queued at Background priority so it runs after the new bubble has been laid out.
            // Scrolling at once could stop short of the last item.
            Dispatcher.BeginInvoke(new Action(() => ChatScroller.ScrollToEnd()), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void QuickQuestionClicked(object sender, RoutedEventArgs e) {
            // The button's Tag carries the question text, which replaces anything typed. If a send
            // is already running, the text stays in the box unsent.
            if (sender is FrameworkElement fe && fe.Tag is string question) {
                InputBox.Text = question;
                _ = SendAsync();
            }
        }

        private async void SendClicked(object sender, RoutedEventArgs e) {
            await SendAsync();
        }

        private async Task SendAsync() {
            if (_busy) return;
            // Whitespace-only input returns here and leaves the box untouched.
            string question = InputBox.Text.Trim();
            if (question.Length == 0) return;
            InputBox.Text = "";
            _busy = true;
            SendButton.IsEnabled = false;
            Messages.Add(new ChatBubble(true, question, false));
            // Added before the call so the remote request ends with the current question as its
            // last user turn.
            _history.Add((true, question));
            ScrollChatToEnd();
            StatusText.Text = "正在思考…";

            try {
                string key = AssistantService.UnprotectKey(_settings);
                string answer;
                // Both checks must pass: HasKey alone is not enough if unprotecting yields an
                // empty key, and then the local rules answer.
                if (_settings.HasKey && key.Length > 0) {
                    try {
                        answer = await AssistantService.CompleteAsync(_settings, key, _history, _context, _lifetime.Token);
                    } catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or OperationCanceledException or System.IO.InvalidDataException or System.Text.Json.JsonException or UnauthorizedAccessException) {
                        // 远程失败时回退到本地规则，绝不让管家变成一个无响应的壳子。
                        answer = "（远程 AI 调用失败：" + ex.Message + "，已切换为本地规则）\n\n" + AssistantService.LocalAnswer(question, _context);
                    }
                } else {
                    // Local answers see only this question and the context, not earlier turns.
                    answer = AssistantService.LocalAnswer(question, _context);
                }

                Messages.Add(new ChatBubble(false, answer, false));
                _history.Add((false, answer));
                ScrollChatToEnd();
                // Chosen by HasKey alone, so an answer that fell back to local rules still shows
                // the remote wording.
                StatusText.Text = _settings.HasKey ? "回答完成（远程 AI，失败时自动回退本地规则）。" : "回答完成（本地规则模式）。";
            } finally {
                // In the finally block so Send is re-enabled even when an exception outside the
                // filtered types escapes.
                _busy = false;
                SendButton.IsEnabled = true;
            }
        }

        private void SaveSettingsClicked(object sender, RoutedEventArgs e) {
            string newKey = KeyBox.Password.Trim();
            // An empty password box keeps the stored protected key, so saving only an endpoint or
            // model change leaves the key in place.
            string protectedKey = newKey.Length > 0 ? AssistantService.ProtectKey(newKey) : _settings.ProtectedKey;
            // The record copy replaces only these three values and keeps any other settings.
            _settings = _settings with {
                Endpoint = EndpointBox.Text.Trim(),
                Model = ModelBox.Text.Trim(),
                ProtectedKey = protectedKey
            };
            bool saved = AssistantService.SaveSettings(_settings);
            KeyBox.Clear();
            KeyStatusText.Text = _settings.HasKey ? "已保存 API Key（DPAPI 加密）" : "未配置 Key，使用本地规则模式";
            // On a failed save, _settings still holds the new values, so this window uses them
            // until it closes.
            StatusText.Text = saved ? "AI 配置已保存。" : "AI 配置保存失败：无法写入 assistant.json。";
        }

        private void ClearClicked(object sender, RoutedEventArgs e) {
            Messages.Clear();
            // History is cleared too, so the next remote call starts a fresh conversation. The
            // notice bubble added next is display only.
            _history.Clear();
            Messages.Add(new ChatBubble(false, "对话已清空，重新开始吧。", false));
        }

        private void ActionClicked(object sender, RoutedEventArgs e) {
            // The Tag names one of the six launcher actions handled below.
            if (sender is not FrameworkElement fe || fe.Tag is not string action) return;
            try {
                switch (action) {
                    case "preflight": _actions.OpenPreflight(); break;
                    case "conflict": _actions.OpenConflictScan(); break;
                    case "crash": _actions.OpenCrashReports(); break;
                    case "graphics": _actions.OpenGraphicsProfile(); break;
                    case "snapshot": _actions.CreateSafetySnapshot(); break;
                    case "guardian": _actions.OpenGuardian(); break;
                }
                StatusText.Text = "已打开对应工具。";
            } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) {
                StatusText.Text = "打开工具失败：" + ex.Message;
            }
        }

        private void CloseClicked(object sender, RoutedEventArgs e) {
            Close();
        }

        /// <summary>
        /// Immutable view model for one chat bubble. Alignment and both brushes are derived from
        /// IsUser for binding: user bubbles sit on the right in lighter green, assistant bubbles on
        /// the left in darker green.
        /// </summary>
        public sealed class ChatBubble {
            public ChatBubble(bool isUser, string text, bool placeholder) {
                IsUser = isUser;
                Text = text;
                Placeholder = placeholder;
            }

            public bool IsUser { get; }
            public string Text { get; }
            public bool Placeholder { get; }
            public HorizontalAlignment Alignment => IsUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            /// <summary>
            /// Each read builds a new brush.
            /// </summary>
            public Brush Background => IsUser
                ? new SolidColorBrush(Color.FromRgb(0x2E, 0x3A, 0x2A))
                : new SolidColorBrush(Color.FromRgb(0x1E, 0x26, 0x20));
            public Brush BorderBrush => IsUser
                ? new SolidColorBrush(Color.FromRgb(0x4F, 0x6B, 0x3D))
                : new SolidColorBrush(Color.FromRgb(0x33, 0x40, 0x36));
        }
    }
}
