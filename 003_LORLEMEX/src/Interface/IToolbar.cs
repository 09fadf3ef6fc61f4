/*
 * Declares toolbar states and a method that enables or disables the toolbar item for one state.
 */
namespace AppManager.Interface
{
    public enum ToolbarState
    {
        New, Open, Close, Delete, Save,  Record, DisableAllControl, EnableAllControl, Find, Print, ReportDesigner
    }

    public interface IToolbar
    {
        void SetToolbarState(ToolbarState m_state, bool m_Enable);
    }
}
