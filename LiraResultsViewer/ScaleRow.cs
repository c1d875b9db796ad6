/*
 * View models for one row of a reinforcement scale: a row holds step-and-diameter terms, a colour
 * and an overflow flag, and derives its text and total area from the terms. The computed
 * properties raise no change notifications on their own, so RefreshComputed must be called after
 * Terms or IsOverflow change.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LiraResultsViewer
{
    public class ScaleTerm
    {
        public int S { get; set; }
        public int D { get; set; }
        public override string ToString() => $"S{S}ø{D}";
        /// <summary>
        /// Bar area π·D²/4 times 1000/S bars, divided by 100; e.g. D=12, S=200 gives 113.097 × 5 /
        /// 100 ≈ 5.655.
        /// </summary>
        public double AreaCm2PerM => Math.PI * D * D / 4.0 * 1000.0 / S / 100.0;
    }

    public class ScaleRow : INotifyPropertyChanged
    {
        public ObservableCollection<ScaleTerm> Terms { get; } = new();

        private System.Windows.Media.Color _color = System.Windows.Media.Colors.LightGray;

        public System.Windows.Media.Color Color
        {
            get => _color;
            set
            {
                _color = value;
                OnPropertyChanged(nameof(Color));
            }
        }

        public bool IsOverflow { get; set; }

        /// <summary>
        /// An overflow row ignores its terms and shows a fixed label; otherwise the terms are
        /// joined, e.g. "S200ø12 + S100ø10".
        /// </summary>
        public string ReinforcementText => IsOverflow
            ? "Больше последней"
            : string.Join(" + ", Terms.Select(t => t.ToString()));

        public double AreaSum => Terms.Sum(t => t.AreaCm2PerM);

        /// <summary>
        /// Invariant culture keeps the decimal separator a dot, e.g. 5.655.
        /// </summary>
        public string AreaText => IsOverflow ? ">" : AreaSum.ToString("F3", CultureInfo.InvariantCulture);

        public void RefreshComputed()
        {
            OnPropertyChanged(nameof(ReinforcementText));
            OnPropertyChanged(nameof(AreaSum));
            OnPropertyChanged(nameof(AreaText));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? prop = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }
}
