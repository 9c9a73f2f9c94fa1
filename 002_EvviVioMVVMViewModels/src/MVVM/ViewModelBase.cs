/*
 * Base for view models: derived setters call OnPropertyChanged with a property's name to notify
 * bound views.
 */
using System.ComponentModel;

namespace EvviVio.MVVM
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string strPropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(strPropertyName));
        }
    }
}
