namespace Seldevel.Model
{
    using System;
    using Remoting;

    [Contract(1)]
    public interface IComment
    {
        [Member(1)]
        int DbID { get; set; }

        [Member(2)]
        long CommentID { get; set; }

        [Member(3)]
        DateTime Date { get; set; }

        [Member(4)]
        string Contents { get; set; }

        [Member(5)]
        long UpdateNumber { get; set; }

        [Member(6)]
        bool Deleted { get; set; }
    }

    public enum CommentAction
    {
        Create,
        Update,
        Delete
    }
}
