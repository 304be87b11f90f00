/*
 * Holds the user's settings as observable properties. Each setter returns early when the new value
 * equals the stored one. Otherwise it stores the value and raises PropertyChanged with the
 * property's name, so listeners only hear about real changes. Skip length starts at 5 and audio
 * starts enabled, and every other setting starts at its type default.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;
using ZalvaVex.Core.Enumerators;

namespace ZalvaVex.Core.Models
{
    public class TempoSettingsModel:INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private string _libraryPath;
        private RemoteType _defaultRemote;
        /// <summary>
        /// Starting value used until a different skip length is assigned.
        /// </summary>
        private double _defaultSkipLength = 5;
        private bool _isAudioEnabled = true;
        private int _monitorIndex;
        private bool _isOverlayEnabled;
        private int _defaultOverlayDuration;
        private bool _hasMigrated;
        private string _defaultControllerName;


        public string LibraryPath
        {
            get => _libraryPath;
            set
            {
                // Ordinal comparison, so a path that differs only in letter case still counts as a
                // change and raises the event. Two nulls count as equal.
                if (String.Equals(_libraryPath, value, StringComparison.Ordinal))
                    return;
                _libraryPath = value;
                OnPropertyChanged(nameof(LibraryPath));
            }
        }
        public RemoteType DefaultRemote
        {
            get => _defaultRemote;
            set
            {
                if (_defaultRemote == value)
                    return;
                _defaultRemote = value;
                OnPropertyChanged(nameof(DefaultRemote));
            }
        }
        public double DefaultSkipLength
        {
            get => _defaultSkipLength;
            set
            {
                // Exact double equality, so any tiny difference raises a notification.
                if (_defaultSkipLength == value)
                    return;
                _defaultSkipLength = value;
                OnPropertyChanged(nameof(DefaultSkipLength));
            }
        }
        public bool IsAudioEnabled
        {
            get => _isAudioEnabled;
            set
            {
                if (_isAudioEnabled == value)
                    return;
                _isAudioEnabled = value;
                OnPropertyChanged(nameof(IsAudioEnabled));
            }
        }
        public int MonitorIndex
        {
            get => _monitorIndex;
            set
            {
                if (_monitorIndex == value)
                    return;
                _monitorIndex = value;
                OnPropertyChanged(nameof(MonitorIndex));
            }
        }
        public bool IsOverlayEnabled
        {
            get => _isOverlayEnabled;
            set
            {
                if (_isOverlayEnabled == value)
                    return;
                _isOverlayEnabled = value;
                OnPropertyChanged(nameof(IsOverlayEnabled));
            }
        }
        public int DefaultOverlayDuration
        {
            get => _defaultOverlayDuration;
            set
            {
                if (_defaultOverlayDuration == value)
                    return;
                _defaultOverlayDuration = value;
                OnPropertyChanged(nameof(DefaultOverlayDuration));
            }
        }
        public bool HasMigrated
        {
            get => _hasMigrated;
            set
            {
                if (_hasMigrated == value)
                    return;
                _hasMigrated = value;
                OnPropertyChanged(nameof(HasMigrated));
            }
        }
        public string DefaultControllerName
        {
            get => _defaultControllerName;
            set
            {
                if (String.Equals(_defaultControllerName, value, StringComparison.Ordinal))
                    return;
                _defaultControllerName = value;
                OnPropertyChanged(nameof(DefaultControllerName));
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }


}
