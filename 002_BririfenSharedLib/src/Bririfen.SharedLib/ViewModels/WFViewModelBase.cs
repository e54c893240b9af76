/*
 * Base for the view models: gives property change notification, a connectivity check and a Dispose
 * that does nothing here, for subclasses to extend.
 */
using Plugin.Connectivity;
using System;
using System.ComponentModel;

namespace Bririfen.SharedLib.ViewModels
{
    public abstract class WFViewModelBase : INotifyPropertyChanged, IDisposable
    {
        public bool HasInternetConnection()
        {
            // Reads the connectivity state at call time; the result is not cached.
            return CrossConnectivity.Current.IsConnected;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // PropertyChanged is null while no view is subscribed, so the check avoids a null
            // call.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        
        public virtual void Dispose()
        {
            
        }
    }

}
