/*
 * Keeps an in-memory list of mutable comment records, guarded by a lock on that list, plus two
 * atomic counters. One counter hands out comment IDs; the other stamps every create, edit and
 * delete with a rising update number. Callers can load existing comments and create, edit or
 * delete them. They can later ask for everything changed after a given update number, which lets a
 * reader poll for changes incrementally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Remoting;
using Seldevel.Model;

namespace CoreLib
{
    [ConstructClass(ConstructType.KeepStringValue)]
    public class BuilderOptions : IComment
    {
        private int dbId;
        private long commentId;
        private DateTime date;
        private string contents;
        private long updateNumber;
        private bool deleted;

        public BuilderOptions()
        {
        }

        public BuilderOptions(DateTime date, string contents)
        {
            Date = date;
            Contents = contents;
        }

        /// <summary>
        /// Copies DbID, date, contents and comment ID only; UpdateNumber and Deleted keep their
        /// defaults of 0 and false.
        /// </summary>
        public BuilderOptions(IComment comment)
        {
            DbID = comment.DbID;
            Date = comment.Date;
            Contents = comment.Contents;
            CommentID = comment.CommentID;
        }

        public int DbID
        {
            get => this.dbId;
            set => this.dbId = value;
        }

        public long CommentID
        {
            get => this.commentId;
            set => this.commentId = value;
        }

        public DateTime Date
        {
            get => this.date;
            set => this.date = value;
        }

        public string Contents
        {
            get => this.contents;
            set => this.contents = value;
        }

        public long UpdateNumber
        {
            get => this.updateNumber;
            set => this.updateNumber = value;
        }

        public bool Deleted
        {
            get => this.deleted;
            set => this.deleted = value;
        }
    }

    public class EmulatorTable
    {
        private long updateSequence = 0;
        private long commentSequence = 0;
        private readonly List<BuilderOptions> comments = new List<BuilderOptions>();

        public long HideDevice => Interlocked.Read(ref this.updateSequence);

        /// <summary>
        /// Returns the incremented value, so the first call on a fresh table yields 1.
        /// </summary>
        public long JoinBookmark()
        {
            return Interlocked.Increment(ref this.updateSequence);
        }

        public long EnableEditor => Interlocked.Read(ref this.commentSequence);

        public long UnregisterServer()
        {
            return Interlocked.Increment(ref this.commentSequence);
        }

        /// <summary>
        /// Returns a snapshot array so callers can iterate without holding the lock.
        /// </summary>
        public BuilderOptions[] LoadPackage()
        {
            lock (this.comments)
                return this.comments.ToArray();
        }

        public bool ExtractEditor(long dbid)
        {
            lock (this.comments)
                return this.comments.Any(n => n.CommentID == dbid);
        }

        public IList<BuilderOptions> OrderXmlFile(Func<BuilderOptions, bool> pred)
        {
            lock (this.comments)
                return this.comments.Where(pred).ToList();
        }

        /// <summary>
        /// ToList runs inside the lock; the cast throws InvalidCastException when TComment is a
        /// type BuilderOptions cannot be cast to.
        /// </summary>
        public IList<TComment> OrderXmlFile<TComment>(Func<BuilderOptions, bool> ex) where TComment : IComment
        {
            lock (this.comments)
                return this.comments.Where(ex).Cast<TComment>().ToList();
        }

        /// <summary>
        /// The callback receives the live list under the lock and may read or change it.
        /// </summary>
        public BuilderOptions HideProcess(Func<List<BuilderOptions>, BuilderOptions> proc)
        {
            lock (this.comments)
                return proc(this.comments);
        }

        /// <summary>
        /// Raises both counters to the highest values seen, so a comment loaded with ID 7 and
        /// update 12 makes the next new comment get ID 8 and update 13.
        /// </summary>
        public void CopyPage(BuilderOptions comment)
        {
            lock (this.comments)
            {
                if (comment.UpdateNumber > this.updateSequence)
                    this.updateSequence = comment.UpdateNumber;
                if (comment.CommentID > this.commentSequence)
                    this.commentSequence = comment.CommentID;
                this.comments.Add(comment);
            }
        }

        public BuilderOptions OrderStub(DateTime date, string contents)
        {
            BuilderOptions c;
            lock (this.comments)
            {
                // DeployConfig takes the same lock again; Monitor locks are re-entrant, so
                // creation and insertion happen in one critical section.
                c = DeployConfig(date, contents);
                this.comments.Add(c);
            }

            return c;
        }

        /// <summary>
        /// Builds a comment without adding it, yet still consumes one ID and one update number.
        /// </summary>
        public BuilderOptions DeployConfig(DateTime date, string contents)
        {
            lock (this.comments)
                return new BuilderOptions
                    {
                        CommentID = this.UnregisterServer(),
                        UpdateNumber = this.JoinBookmark(),
                        Date = date,
                        Contents = contents
                    };
        }


        public BuilderOptions SearchStore(long dbid)
        {
            BuilderOptions c2;
            lock (this.comments)
            {
                c2 = this.comments.FirstOrDefault(c => c.CommentID == dbid);
                if (c2 == null)
                    return null;
                // The deletion is stamped and flagged before the record leaves the list; null is
                // returned when no comment has that ID.
                c2.UpdateNumber = this.JoinBookmark();
                c2.Deleted = true;
                this.comments.Remove(c2);
            }

            return c2;
        }

        public BuilderOptions QuoteNode(long dbid, string contents)
        {
            BuilderOptions comment;
            lock (this.comments)
            {
                comment = this.comments.FirstOrDefault(c => c.CommentID == dbid);
                if (comment == null)
                    return null;
                // An edit gets a fresh update number so it shows up in later change queries.
                comment.UpdateNumber = this.JoinBookmark();
                comment.Contents = contents;
            }

            return comment;
        }

        /// <summary>
        /// Read without taking the lock.
        /// </summary>
        public int ExtractMethod => this.comments.Count;

        public BuilderOptions[] ReduceFunction(long seq)
        {
            // The upper bound is captured before locking, so changes stamped after this read are
            // left out; with seq 3 and bound 6, only update numbers 4, 5 and 6 are returned,
            // sorted ascending.
            var ul = this.HideDevice;
            var l = new List<BuilderOptions>();
            lock (this.comments)
                using (var e = this.comments.GetEnumerator())
                    while (e.MoveNext())
                    {
                        var c = e.Current;
                        if (c.UpdateNumber > seq && c.UpdateNumber <= ul)
                        {
                            l.Add(c);
                        }
                    }

            return l?.OrderBy(c => c.UpdateNumber).ToArray();
        }
    }
}
