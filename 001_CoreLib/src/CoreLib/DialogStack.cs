using System.Diagnostics;

namespace CoreLib
{
   public static class DialogStack
   {
      /// <summary>
      /// Stopwatch ticks converted to 100 ns units, e.g. frequency 1,000,000 and 3 ticks give 30.
      /// Going through double loses precision for very large counts.
      /// </summary>
      public static long HideDevice()
      {
         return (long)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 10000000);
      }
   }
}
