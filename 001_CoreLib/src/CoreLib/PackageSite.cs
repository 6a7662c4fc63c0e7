using System;

namespace CoreLib
{
   /// <summary>
   /// Exception for host-entry problems; Title carries a short heading separate from the message
   /// text.
   /// </summary>
   public class PackageSite : Exception
   {
      private string title;

      public PackageSite(string title, string message) : base(message)
      {
         this.Title = title;
      }

      public string Title
      {
         get { return title; }
         private set { title = value; }
      }
   }
}
