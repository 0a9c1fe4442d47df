/*
 * Unit checks that need no phone host: the looping number source behind the page picker, its
 * selection event, the post cache's trimming by total content length, and two visibility
 * converters. The cache's private list is read through reflection, so these tests depend on that
 * field's name. Cache sizes are counted in characters of PostContent, so each post is built with
 * content of a chosen length.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using MopReader.Converters;
using MopReader.Views;
using Xunit;

namespace MopReader.Tests
{
    public class RulesTests
    {
        [Fact]
        public void IntLoopingDataSourceWrapsAroundAtBothEnds()
        {
            // With range 1..3, next of 3 wraps to 1 and previous of 1 wraps to 3; inner values
            // just step by one.
            var source = new IntLoopingDataSource { MinValue = 1, MaxValue = 3 };
            Assert.Equal(1, source.GetNext(3));
            Assert.Equal(3, source.GetNext(2));
            Assert.Equal(3, source.GetPrevious(1));
            Assert.Equal(1, source.GetPrevious(2));
        }

        [Fact]
        public void SelectedItemRaisesSelectionChangedOnceWithOldAndNewValue()
        {
            var source = new IntLoopingDataSource { MinValue = 1, MaxValue = 3, SelectedItem = 1 };
            var raised = new List<SelectionChangedEventArgs>();
            source.SelectionChanged += (sender, e) => raised.Add(e);
            source.SelectedItem = 2;
            // Setting the value it already holds raises nothing, so exactly one event is seen,
            // with 1 removed and 2 added.
            source.SelectedItem = 2;
            SelectionChangedEventArgs args = Assert.Single(raised);
            Assert.Equal(new object[] { 1 }, args.RemovedItems);
            Assert.Equal(new object[] { 2 }, args.AddedItems);
        }

        private static PostViewModel Post(int length) => new PostViewModel { PostContent = new string('x', length) };

        /// <summary>
        /// Reads the private _cacheList field by name; renaming that field breaks these tests.
        /// </summary>
        private static IList Cached(CacheManager cache) =>
            (IList)typeof(CacheManager).GetField("_cacheList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cache);

        [Fact]
        public void CachePastFiveMegaCharactersClearsAndDropsTheOldest()
        {
            var cache = new CacheManager();
            PostViewModel first = Post(2000000), second = Post(2000000), third = Post(2000000);
            cache.AddItem(first);
            cache.AddItem(second);
            // Three posts of 2,000,000 total 6,000,000, over the limit, so the oldest is dropped
            // and its content cleared. The remaining 4,000,000 stay intact.
            cache.AddItem(third);
            Assert.Equal(string.Empty, first.PostContent);
            Assert.Equal(new[] { second, third }, Cached(cache));
            Assert.Equal(2000000, second.PostContent.Length);
        }

        [Fact]
        public void CacheKeepsANewestPostThatAlonePassesTheLimit()
        {
            var cache = new CacheManager();
            PostViewModel small = Post(10), huge = Post(6000000);
            cache.AddItem(small);
            // A newest post of 6,000,000 is kept even though it alone passes the limit; only older
            // posts are evicted.
            cache.AddItem(huge);
            Assert.Equal(new[] { huge }, Cached(cache));
            Assert.Equal(6000000, huge.PostContent.Length);
            Assert.Equal(string.Empty, small.PostContent);
        }

        [Fact]
        public void CacheAddingACachedPostAgainOnlyMovesItToTheNewestEnd()
        {
            var cache = new CacheManager();
            PostViewModel a = Post(3000000), b = Post(1000000), c = Post(2000000);
            cache.AddItem(a);
            cache.AddItem(b);
            // Re-adding a cached post moves it to the newest end without a second entry.
            cache.AddItem(a);
            Assert.Equal(new[] { b, a }, Cached(cache));
            // a is now newer than b, so b goes first; a and c together stay under the limit.
            cache.AddItem(c);
            // 3,000,000 plus 2,000,000 is exactly 5,000,000 and is kept, so a total equal to the
            // limit does not trigger eviction.
            Assert.Equal(new[] { a, c }, Cached(cache));
            Assert.Equal(string.Empty, b.PostContent);
        }

        [Fact]
        public void ConvertersShowOnZeroCountAndCollapseEmptyText()
        {
            var count = new CountToVisibilityConverter();
            var length = new StringLenToVisibilityConverter();
            CultureInfo culture = CultureInfo.InvariantCulture;
            // A zero count means visible, which suits an empty-list note; any other count
            // collapses.
            Assert.Equal(Visibility.Visible, count.Convert(0, typeof(Visibility), null, culture));
            Assert.Equal(Visibility.Collapsed, count.Convert(2, typeof(Visibility), null, culture));
            // Null and empty strings both collapse; any text makes the element visible.
            Assert.Equal(Visibility.Collapsed, length.Convert(null, typeof(Visibility), null, culture));
            Assert.Equal(Visibility.Collapsed, length.Convert("", typeof(Visibility), null, culture));
            Assert.Equal(Visibility.Visible, length.Convert("12", typeof(Visibility), null, culture));
        }
    }
}
