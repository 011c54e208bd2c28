/*
 * Plans a manual bisection over the enabled mods. The caller reads NextTest, enables only those
 * mods, has the user run the game, reports the outcome through RecordVerdict, and repeats until
 * Finished. The first verdict checks that the crash happens with everything enabled. After that
 * the pool is split, the first half is tested, and the second half is tested only if the first ran
 * clean. A crashing half becomes the new pool and is split again, until one mod is left or neither
 * half crashes alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxmeTia {
    /// <summary>
    /// The last three stages are terminal, as Finished checks.
    /// </summary>
    internal enum BisectStage { NeedSanity, TestFirstHalf, TestSecondHalf, Confirmed, CrossConflict, NoRepro }

    // 半自动二分排查（按用户决策采用人工介入式）：
    // 启用全部模组 → 复现崩溃 → 半自动只保留前半/后半 → 用户启动游戏判定
    // → 持续缩小范围，直到定位单个可疑模组。
    // 算法：每轮只启用候选池的一半，复现则缩小，未复现则另一半；
    // 若两半单独都不崩溃，则冲突是跨组的。
    internal sealed class BisectPlanner {
        /// <summary>
        /// A copy taken at construction and never changed. It feeds the first round and RestoreAll.
        /// </summary>
        private readonly List<string> _all;
        /// <summary>
        /// Shrinks to the crashing half after each narrowing step.
        /// </summary>
        private List<string> _candidates;
        private BisectStage _stage;
        /// <summary>
        /// Rebuilt by SplitCandidates from the current pool; the second half is only tested after
        /// the first runs clean.
        /// </summary>
        private List<string> _firstHalf = new();
        private List<string> _secondHalf = new();
        private readonly List<string> _log = new();

        public BisectPlanner(IReadOnlyList<string> enabledMods) {
            // Copied, so later changes to the caller's list do not affect the plan.
            _all = enabledMods.ToList();
            _candidates = enabledMods.ToList();
        }

        public BisectStage Stage => _stage;
        public int Round { get; private set; }
        public int Candidates => _candidates.Count;
        public IReadOnlyList<string> All => _all;
        public IReadOnlyList<string> Log => _log;
        public string Result { get; private set; } = "";
        public bool Finished => _stage is BisectStage.Confirmed or BisectStage.CrossConflict or BisectStage.NoRepro;

        // 下一轮应保持启用的模组（其余自动禁用）。
        public string[] NextTest => _stage switch {
            BisectStage.NeedSanity => _all.ToArray(),
            BisectStage.TestFirstHalf => _firstHalf.ToArray(),
            BisectStage.TestSecondHalf => _secondHalf.ToArray(),
            _ => _candidates.ToArray(),
        };

        public string StageText => _stage switch {
            BisectStage.NeedSanity => "第 1 轮：启用全部模组复现问题",
            BisectStage.TestFirstHalf => $"测试前半组（{_firstHalf.Count} 个模组）",
            BisectStage.TestSecondHalf => $"测试后半组（{_secondHalf.Count} 个模组）",
            _ => "已完成",
        };

        // 用户判定本轮是否崩溃后调用。
        public void RecordVerdict(bool crashed) {
            // Round counts every call, including calls after the run has finished, which otherwise
            // change nothing.
            Round++;
            if (Finished) {
                return;
            }
            switch (_stage) {
                case BisectStage.NeedSanity:
                    // With everything enabled and no crash, the run ends without any bisection.
                    if (!crashed) {
                        _stage = BisectStage.NoRepro;
                        Result = "启用全部模组时没有崩溃，无法复现问题。可能与启动参数、Java 或存档有关。";
                        _log.Add($"第 {Round} 轮：全部启用 → 正常（未复现）");
                        return;
                    }
                    _log.Add($"第 {Round} 轮：全部启用 → 崩溃（已复现，开始二分）");
                    // For example, 5 mods split into a first half of 2 and a second half of 3.
                    SplitCandidates();
                    _stage = BisectStage.TestFirstHalf;
                    return;

                case BisectStage.TestFirstHalf:
                    if (crashed) {
                        _log.Add($"第 {Round} 轮：前半组 {_firstHalf.Count} 个 → 崩溃，范围缩小到前半组");
                        // A crash means the culprit is inside this half, so the other half is
                        // dropped.
                        _candidates = _firstHalf.ToList();
                        NarrowOrSplit();
                    } else {
                        _log.Add($"第 {Round} 轮：前半组 {_firstHalf.Count} 个 → 正常，改测后半组");
                        // The same split is kept; only the second half gets tested next.
                        _stage = BisectStage.TestSecondHalf;
                    }
                    return;

                case BisectStage.TestSecondHalf:
                    if (crashed) {
                        _log.Add($"第 {Round} 轮：后半组 {_secondHalf.Count} 个 → 崩溃，范围缩小到后半组");
                        _candidates = _secondHalf.ToList();
                        NarrowOrSplit();
                    } else {
                        _log.Add($"第 {Round} 轮：后半组 {_secondHalf.Count} 个 → 正常，冲突跨越两组");
                        // Each half ran clean on its own while the full set crashed, so no single
                        // half holds the cause.
                        _stage = BisectStage.CrossConflict;
                        Result = "冲突跨越两组：单独启用任一组都不崩溃，说明是两个模组相互作用导致。" +
                            "可先禁用「最近新增/更新」的模组，或用快照回滚到出问题前。";
                    }
                    return;
            }
        }

        private void NarrowOrSplit() {
            // A pool of one confirms that mod. With an empty mod list, the first split leaves two
            // empty halves, and a crash then ends here with the mod named as unknown.
            if (_candidates.Count <= 1) {
                _stage = BisectStage.Confirmed;
                Result = "定位完成：模组「" + (_candidates.FirstOrDefault() ?? "未知") +
                    "」是导致崩溃的最小可疑集合。已保留为启用状态，可先禁用它再启动确认。";
                _log.Add($"第 {Round} 轮：范围收敛到 1 个模组 → {_candidates.FirstOrDefault() ?? "未知"}");
                return;
            }
            SplitCandidates();
            _stage = BisectStage.TestFirstHalf;
        }

        private void SplitCandidates() {
            // With 4 mods, a crash in [a,b] splits into [a] and [b], and a crash in [a] confirms
            // a. Max keeps a single-mod pool as a first half of 1 and an empty second half.
            int half = Math.Max(1, _candidates.Count / 2);
            _firstHalf = _candidates.Take(half).ToList();
            _secondHalf = _candidates.Skip(half).ToList();
        }

        // 完成或取消后还原为「全部启用」。
        public string[] RestoreAll => _all.ToArray();
    }
}
