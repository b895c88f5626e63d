// Stand-in for the PureWPF UI library's NavigationItem: one entry of the navigation list.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PureWPF.Objects
{
    public class NavigationItem : INotifyPropertyChanged
    {
        private string _icon;
        private string _text;
        private string _key;
        private bool _isActive;

        public string Icon { get => _icon; set => Set(ref _icon, value); }
        public string Text { get => _text; set => Set(ref _text, value); }
        public string Key { get => _key; set => Set(ref _key, value); }
        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
