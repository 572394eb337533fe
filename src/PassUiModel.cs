/*
 * Each instance is one row of the pass table, and every setter raises PropertyChanged so a bound
 * view refreshes. ToJobConfigTables turns a set of rows into the two parallel lists the job
 * configuration reads.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CalneDex
{
    /// <summary>
    /// 刀次表中的一行（引线、主割、修一…），界面编辑后通过 PropertyChanged 通知
    /// </summary>
    public class PassUiModel : INotifyPropertyChanged
    {
        private int _passIndex;
        private string _passName = "";
        private string _codeName = "";
        private bool _isCodeEditable = true;
        private double _offset;
        private ConditionParams _params = new ConditionParams();

        public int PassIndex
        {
            get => _passIndex;
            set { _passIndex = value; OnPropertyChanged(nameof(PassIndex)); }
        }

        public string PassName
        {
            get => _passName;
            set { _passName = value; OnPropertyChanged(nameof(PassName)); }
        }

        public string CodeName
        {
            get => _codeName;
            set { _codeName = value; OnPropertyChanged(nameof(CodeName)); }
        }

        public bool IsCodeEditable
        {
            get => _isCodeEditable;
            set { _isCodeEditable = value; OnPropertyChanged(nameof(IsCodeEditable)); }
        }

        public double Offset
        {
            get => _offset;
            set { _offset = value; OnPropertyChanged(nameof(Offset)); }
        }

        public ConditionParams Params
        {
            get => _params;
            set { _params = value; OnPropertyChanged(nameof(Params)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// 刀次表 → JobConfig：Offsets 按切割刀次（主割起，引线行 0 没有偏移）；PassDetails 按刀序号占位
        /// （0 为引线条件，表中没有引线行时（BQ）沿用第一刀条件），与生成和 NC 条件表的读法一致。
        /// </summary>
        internal static (List<double> Offsets, List<ConditionParams> PassDetails) ToJobConfigTables(IEnumerable<PassUiModel> rows)
        {
            // Rows are sorted by PassIndex so both lists come out in pass order, whatever order
            // the table holds them in.
            var ordered = rows.OrderBy(r => r.PassIndex).ToList();
            // Offsets skip any row with PassIndex 0, so the first offset belongs to pass 1.
            var offsets = ordered.Where(r => r.PassIndex >= 1).Select(r => r.Offset).ToList();
            // The last row's PassIndex decides the slot count. For example, rows 1 and 3 give 4
            // slots, and a gap keeps its slot.
            int slots = ordered.Count == 0 ? 0 : ordered[^1].PassIndex + 1;
            // For rows 1 and 3, slot 0 falls back to row 1 as the first row, slot 1 takes row 1,
            // slot 2 gets new ConditionParams and slot 3 takes row 3. Each taken row's params pass
            // through Clone().
            var details = Enumerable.Range(0, slots)
                .Select(i => (ordered.FirstOrDefault(r => r.PassIndex == i) ?? (i == 0 ? ordered[0] : null))?.Params?.Clone() ?? new ConditionParams())
                .ToList();
            return (offsets, details);
        }
    }
}
