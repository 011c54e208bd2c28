/*
 * Hosts the controls for a bisection run whose logic lives in the start and stop delegates
 * supplied by the caller. The window only tracks whether a run is active and shows the stage, log
 * and result pushed to it. Start clears the previous result and log, awaits the start delegate,
 * and re-enables itself when the delegate finishes or throws. Stop and every way of closing call
 * the stop delegate.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace IxmeTia {
    // 半自动二分冲突定位窗口：启用全部模组复现问题，每轮用户启动游戏判定
    // 是否崩溃，逐步二分缩小到最小可疑模组集合。
    public partial class BisectWindow : Window {
        private readonly Func<Task> _start;
        private readonly Action _stop;
        private readonly List<string> _log = new();
        /// <summary>
        /// Read to block a second start and to decide whether closing needs confirmation.
        /// </summary>
        internal bool Running { get; private set; }

        internal BisectWindow(string instanceName, int modCount, Func<Task> start, Action stop) {
            InitializeComponent();
            InstanceText.Text = $"· {instanceName}（{modCount} 个已启用模组）";
            _start = start;
            _stop = stop;
            // Closing the window any way, its title bar too, stops the run.
            Closed += (_, _) => _stop();
            UpdateLog();
        }

        internal void ShowStage(string text, string detail) {
            StageText.Text = text;
            // An empty detail keeps the previous detail text on screen.
            if (detail.Length > 0) {
                DetailText.Text = detail;
            }
        }

        internal void AppendLog(string line) {
            _log.Add(line);
            UpdateLog();
        }

        private void UpdateLog() {
            // An array raises no change notifications, so the list is unbound and bound to a fresh
            // copy to show the new line.
            LogList.ItemsSource = null;
            LogList.ItemsSource = _log.ToArray();
        }

        /// <summary>
        /// Ends the running state as soon as the result is known, ahead of the finally in
        /// StartClicked.
        /// </summary>
        internal void ShowResult(string text) {
            ResultText.Text = text;
            Running = false;
            StartButton.IsEnabled = true;
            StopButton.IsEnabled = false;
        }

        internal void SetRunning(bool running) {
            Running = running;
            StartButton.IsEnabled = !running;
            StopButton.IsEnabled = running;
        }

        private async void StartClicked(object sender, RoutedEventArgs e) {
            if (Running) {
                return;
            }
            SetRunning(true);
            ResultText.Text = "";
            _log.Clear();
            UpdateLog();
            try {
                // Exceptions from the start delegate propagate out of this async void handler
                // after the finally resets the buttons.
                await _start();
            } finally {
                SetRunning(false);
            }
        }

        private void StopClicked(object sender, RoutedEventArgs e) {
            _stop();
        }

        private void CloseClicked(object sender, RoutedEventArgs e) {
            // Confirmation is asked only during a run. The Closed handler calls the stop delegate
            // either way.
            if (Running) {
                if (MessageBox.Show(this, "排查仍在进行，关闭窗口会停止排查。确定关闭吗？", "Mod 冲突排查",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) {
                    return;
                }
            }
            Close();
        }
    }
}
