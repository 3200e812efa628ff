/*
 * Holds a project name for binding and raises PropertyChanged with "ProjectName" when the property
 * is set. The constructor that takes a name sets the field directly and raises no event.
 */
using System.ComponentModel;
using System.Windows;

namespace ElveZo
{
    public class NuendoProject : INotifyPropertyChanged
    {
        #region private fields

        private string name;

        #endregion //private fields

        #region constructors

        public NuendoProject()
        {
        }

        public NuendoProject(string value)
        {
            this.name = value;
        }

        #endregion //constructors

        #region public properties

        public string ProjectName
        {
            get { return this.name; }
            set { this.name = value; this.OnPropertyChanged("ProjectName"); }
        }

        #endregion

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // Copying the handler first means that a subscriber removed after the null check
            // cannot cause a call on null.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

    }
}
