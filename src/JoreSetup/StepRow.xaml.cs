using System.Windows;
using System.Windows.Media;

namespace JoreSetup
{
    /// <summary>One of the four rows on the install page: icon, title, subtitle, state, detail, bar and note.</summary>
    public partial class StepRow
    {
        public StepRow() => InitializeComponent();

        /// <summary>The icon is the key of a Geometry resource in App.xaml.</summary>
        public void Setup(string title, string subtitle, string icon, bool required)
        {
            TitleText.Text = title;
            SetSubtitle(subtitle);
            Icon.Data = (Geometry)FindResource(icon);
            RequiredTag.Visibility = required ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetSubtitle(string text) => SubtitleText.Text = text;

        /// <summary>A null fraction hides the bar; an empty or null note hides the note.</summary>
        public void Update(StepState state, string detail, double? fraction, string? note)
        {
            StateText.Text = state.ToString().ToUpperInvariant();
            StateText.Foreground = (Brush)FindResource(state switch
            {
                StepState.Active => "Orange",
                StepState.Done => "Green",
                StepState.Failed => "Danger",
                _ => "White",
            });
            DetailText.Text = detail;
            Bar.Visibility = fraction.HasValue ? Visibility.Visible : Visibility.Collapsed;
            Bar.Value = fraction ?? 0;
            NoteText.Text = note ?? "";
            NoteText.Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
