/*
 * Contract for switching the shown UIPanel and closing the updater executable.
 */
namespace ZenlaRen.Common
{
    interface IUpdaterBase
    {
        void ManagePanelVisibility(UIPanel panel);
        void CloseUpdaterEXE(); 
    }
}
