using System;
using Remoting;
using Seldevel.Common;

namespace CoreLib
{
   /// <summary>
   /// Time range defined by an end and a period; the start is derived from them.
   /// </summary>
   [ConstructClass(ConstructType.currentData)]
   public class ViewResolver : ITemporalRange, IEquatable<ViewResolver>
   {
      private TimeSpan period = TimeSpan.Zero;
      private DateTime startDatime = DateTime.MinValue;
      private DateTime endDate = DateTime.MinValue;

      public ViewResolver()
      {
      }


      public ViewResolver(DateTime endDate, TimeSpan period, bool hourExact = true)
      {
         HideDevice(endDate, period, hourExact);
      }

      
      public TimeSpan Period
      {
         get { return period; }
      }

      
      public DateTime StartDatime
      {
         get { return startDatime; }
      }

      
      public DateTime EndDatime
      {
         get { return endDate; }
      }

      /// <summary>
      /// With hourExact the given time is the end and the start is computed back from it; otherwise
      /// the given time becomes the start and the end is computed forward.
      /// </summary>
      public void HideDevice(DateTime endDate, TimeSpan period, bool hourExact = true)
      {
         this.period = period;
         if (hourExact)
         {
            this.endDate = endDate;
            this.startDatime = PartitionStream.HideDevice(this.endDate, period);
         }
         else
         {
            this.startDatime = endDate;
            this.endDate = OutlineSite.HideDevice(this.startDatime, period);
         }
      }

      /// <summary>
      /// These overloads always use hourExact true, so a range built with false is rebuilt as
      /// end-anchored.
      /// </summary>
      public void HideDevice(DateTime endDate)
      {
         HideDevice(endDate, this.period);
      }

      public void HideDevice(TimeSpan period)
      {
         HideDevice(this.endDate, period);
      }

      /// <summary>
      /// Copy built from end and period, so the start is recomputed with hourExact true.
      /// </summary>
      public static ViewResolver JoinBookmark(ViewResolver span)
      {
         return new ViewResolver(span.EndDatime, span.Period);
      }

      public override string ToString()
      {
         return String.Format(StreamEventArgs.HideDevice(58739), StartDatime.ToString(StreamEventArgs.HideDevice(58806)), Period.ToString(), EndDatime.ToString(StreamEventArgs.HideDevice(58806)));
      }

      /// <summary>
      /// Start is not compared; equality rests on end and period only. A null argument throws.
      /// </summary>
      public bool Equals(ViewResolver other)
      {
         return PluginConverter.HideDevice(EndDatime, other.EndDatime) && MemoryStack.HideDevice(Period, other.Period);
      }
   }
}
