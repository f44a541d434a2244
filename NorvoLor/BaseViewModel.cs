using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorvoLor
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged under either of the two names the
    /// subclasses call.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }
    }
}
