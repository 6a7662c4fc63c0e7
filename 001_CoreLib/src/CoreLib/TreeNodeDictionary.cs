/*
 * Delegate type for parameterless notifications; IPingServer declares its SummaryListUpdated event
 * with it.
 */
namespace CoreLib
{
    public delegate void TreeNodeDictionary();
}
