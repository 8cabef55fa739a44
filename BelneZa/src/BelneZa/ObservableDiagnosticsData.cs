/*
 * Holds a name and two string values, each as a CommunityToolkit generated property that raises
 * change notifications, so bound views refresh whenever one is reassigned.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelneZa
{
    public partial class ObservableDiagnosticsData : ObservableObject
    {
        [ObservableProperty]
        private string name;

        [ObservableProperty]
        private string value1;

        [ObservableProperty]
        private string value2;

        public ObservableDiagnosticsData()
        {
        }

        public ObservableDiagnosticsData(string _name, string _value1, string _value2)
        {
            Name = _name;
            Value1 = _value1;
            Value2 = _value2;
        }
    }
}
