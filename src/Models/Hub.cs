/*
 * Bindable model of a regional hub: its enum region, a hint with a parenthesized derived form, and
 * plain flags and a web address.
 */
using Prism.Mvvm;

namespace CarInfo.Models
{
    public enum TerritoryRegion
    {
        Punjab,
        Sindh,
        KPK,
        Islamabad,
        Balochistan,
        Gilgit
    }

    public class Hub : BindableBase
    {
        private TerritoryRegion _region;

        public TerritoryRegion Region
        {
            get => _region;
            set => SetProperty(ref _region, value);
        }

        /// <summary>
        /// Derived from the enum member's name, so KPK gives "KPK"; it raises no notification of
        /// its own when Region changes.
        /// </summary>
        public string Name
        {
            get
            {
                return Region.ToString();
            }
        }

        private string _hint;
        public string Hint
        {
            get => _hint;
            set
            {
                SetProperty(ref _hint, value);
                // DetailHint has no backing field, so it is announced after each Hint assignment,
                // even an unchanged one; Hint "abc" gives "(abc)".
                RaisePropertyChanged(nameof(DetailHint));
            }
        }

        public string DetailHint
        {
            get
            {
                return $"({Hint})";
            }
        }

        /// <summary>
        /// These three are auto-properties and raise no change notification.
        /// </summary>
        public bool HasRecaptcha { get; set; }

        public bool BrowseSilently { get; set; }

        public string WebUrl { get; set; }
    }

}
