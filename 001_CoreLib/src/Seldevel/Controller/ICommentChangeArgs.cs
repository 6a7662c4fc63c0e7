/*
 * Carries an IComment and a CommentAction, the same two values that ICollector.UpdateComment
 * takes.
 */
namespace Seldevel.Controller
{
    using System;
    using Seldevel.Common;
    using Remoting;
    using Seldevel.Model;

    [Contract(1)]
    public interface ICommentChangeArgs
    {
        [Member(1)]
        IComment Comment { get; set; }

        [Member(2)]
        CommentAction Action { get; set; }
    }
}
