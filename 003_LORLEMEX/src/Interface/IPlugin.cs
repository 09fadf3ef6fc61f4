/*
 * Declares a loadable module that gets its host through InitializePlugin and is released by
 * DisposePlugin. Settable flags, a title, a runtime id and a data reference describe its state,
 * and it can send text to a status bar and a value to a progress bar.
 */
using System;

namespace AppManager.Interface
{
    /// <summary>
    /// IPlugin is Interface for All Module
    /// </summary>
    public interface IPlugin
    {       
        /// <summary>
        /// Receives an IHost, whose AddPlugins and RemovePlugins take Windows Forms controls.
        /// </summary>
        void InitializePlugin(IHost pluginInstance);
        void DisposePlugin();
        bool IsLoadStartup {get;}

        Object DataReference { get; set; }
        string ModuleTitle { get; set; }
        String ModuleRuntimeGuid { get; set; }
        bool IsReadOnly { get; set; }
        bool IsWrite { get; set; }
        bool IsVisible { get; set; }
        bool IsActive { get; set; }        
        void StatusBar(string text);
        void ProgressBar(int value);
    }
}
