/*
 * Delegate type for handlers of ITargetHostChangedArgs; ICollector declares its TargetHostChanged
 * event with it.
 */
namespace CoreLib
{
    using Seldevel.Controller;

    public delegate void XmlFileList(ITargetHostChangedArgs args);
}
