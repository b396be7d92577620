/*
 * Holds one script's file name, source text, last run summary and success flag, and raises
 * PropertyChanged after each property is set so bound views can refresh. PythonEngine reads
 * TestScript to execute it and passes the object to its start and done events.
 */
using System;
using System.ComponentModel;

namespace PythonEngine
{
    public class FileSystemScript : INotifyPropertyChanged
    {
        private String testFileName;
        private String lastSummary;
        private String testScript;
        private Boolean lastResultSucceeded;

        public String TestFileName
        {
            get { return testFileName; }
            set
            {
                testFileName = value;
                NotifyPropertyChanged("TestFileName");
            }
        }
        public String LastSummary
        {
            get { return lastSummary; }
            set
            {
                lastSummary = value;
                NotifyPropertyChanged("LastSummary");
            }
        }
        public String TestScript
        {
            get { return testScript; }
            set
            {
                testScript = value;
                NotifyPropertyChanged("TestScript");
            }
        }

        public Boolean LastResultSucceeded
        {
            get { return lastResultSucceeded; }
            set
            {
                // Unlike the other setters, which notify on every assignment even when the value
                // is unchanged, this one skips both the store and the event for an equal value.
                if (lastResultSucceeded == value) 
                    return;
                lastResultSucceeded = value;
                NotifyPropertyChanged("LastResultSucceeded");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String info)
        {
            // The event is raised only when at least one handler is attached; the property name
            // tells listeners which value changed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
