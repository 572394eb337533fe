using System.ComponentModel;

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
    }
}
