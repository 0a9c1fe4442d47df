using System;

namespace MopReader.Views
{
    /// <summary>
    /// The ints from MinValue to MaxValue for the LoopingSelector; after MaxValue comes MinValue again.
    /// </summary>
    public class IntLoopingDataSource : LoopingDataSourceBase
    {
        public int MinValue { get; set; }

        public int MaxValue { get; set; }

        public override object GetNext(object relativeTo)
        {
            int nextValue = (int)relativeTo + 1;
            return nextValue > MaxValue ? MinValue : nextValue;
        }

        public override object GetPrevious(object relativeTo)
        {
            int previousValue = (int)relativeTo - 1;
            return previousValue < MinValue ? MaxValue : previousValue;
        }
    }
}
