/*
 * Wraps a BqCutStep for property-change-aware binding, passing StepIndex and Offset straight
 * through and normalizing ConditionCode on set. A new code makes RefreshParams fetch a
 * ConditionParams from the provider (or a blank one without a provider), raises notifications for
 * all fifteen read-only parameter properties, then runs the optional callback.
 */
using System;
using System.ComponentModel;

namespace CalneDex
{
    public class BqStepUiModel : INotifyPropertyChanged
    {
        private BqCutStep _model;
        private BQTechProvider? _provider;
        private Action<BqStepUiModel>? _onChanged;
        private ConditionParams _p = new ConditionParams();

        public BqStepUiModel(BqCutStep model, BQTechProvider? provider, Action<BqStepUiModel>? onChanged = null) 
        {
            _model = model; _provider = provider; _onChanged = onChanged;
            // Fills the parameter cache for the initial code; no handler can be subscribed yet, so
            // its notifications reach no one.
            RefreshParams();
        }

        public int StepIndex => _model.StepIndex;

        public string ConditionCode
        {
            get => _model.ConditionCode;
            set {
                var formatted = value?.Trim().ToUpper() ?? "";
                // Example: " 12 " trims and uppercases to "12", then becomes "C12"; null becomes
                // "".
                if (!string.IsNullOrEmpty(formatted) && char.IsDigit(formatted[0])) formatted = "C" + formatted;
                // Compared after normalizing, so setting "12" when "C12" is stored raises nothing
                // and skips the callback.
                if (_model.ConditionCode != formatted) 
                { 
                    _model.ConditionCode = formatted; 
                    OnPropertyChanged(nameof(ConditionCode));
                    RefreshParams();
                    _onChanged?.Invoke(this); 
                }
            }
        }

        public double Offset
        {
            get => _model.Offset;
            // Raises a notification on every set, even for an equal value, and neither refreshes
            // parameters nor invokes the callback.
            set { _model.Offset = value; OnPropertyChanged(nameof(Offset)); }
        }

        private void RefreshParams()
        {
            if (_provider != null)
                _p = _provider.GetConditionByCode(_model.ConditionCode);
            else
                _p = new ConditionParams();

            // Raised only after the cache is replaced, so listeners read the new values.
            OnPropertyChanged(nameof(ON)); OnPropertyChanged(nameof(OFF)); OnPropertyChanged(nameof(IP));
            OnPropertyChanged(nameof(SV)); OnPropertyChanged(nameof(GP)); OnPropertyChanged(nameof(V));
            OnPropertyChanged(nameof(SW)); OnPropertyChanged(nameof(FT)); OnPropertyChanged(nameof(LFT));
            OnPropertyChanged(nameof(LOFF)); OnPropertyChanged(nameof(NUM)); OnPropertyChanged(nameof(LNUM));
            OnPropertyChanged(nameof(HP)); OnPropertyChanged(nameof(FP)); OnPropertyChanged(nameof(IP_S));
        }

        /// <summary>
        /// A null cache yields 0 here and below.
        /// </summary>
        public double ON => _p?.ON ?? 0;
        public double OFF => _p?.OFF ?? 0;
        public double IP => _p?.IP ?? 0;
        public double SV => _p?.SV ?? 0;
        public double GP => _p?.GP ?? 0;
        public double V => _p?.V ?? 0;
        public double SW => _p?.SW ?? 0;
        public double FT => _p?.FT ?? 0;
        public double LFT => _p?.LFT ?? 0;
        public double LOFF => _p?.LOFF ?? 0;
        public double NUM => _p?.NUM ?? 0;
        public double LNUM => _p?.LNUM ?? 0;
        public double HP => _p?.HP ?? 0;
        public double FP => _p?.FP ?? 0;
        public double IP_S => _p?.IP_S ?? 0;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
