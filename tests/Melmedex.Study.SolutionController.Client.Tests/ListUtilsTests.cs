/*
 * Pins down ListOfListEquals: two lists of lists are equal only when they have the same count and
 * each inner list matches element by element in order. Two nulls count as equal, while one null
 * outer list or one null inner list does not.
 */
using System.Collections.Generic;
using Xunit;

namespace Melmedex.Study.SolutionController.Client.Tests
{
    public class ListUtilsTests
    {
        [Fact]
        public void ListOfListEquals_ComparesInnerListsInOrder()
        {
            var first = new List<List<int>> { new List<int> { 1, 2 }, new List<int> { 3 } };
            Assert.True(ListUtils.ListOfListEquals(first, new List<List<int>> { new List<int> { 1, 2 }, new List<int> { 3 } }));
            Assert.True(ListUtils.ListOfListEquals<int>(null, null));
            Assert.False(ListUtils.ListOfListEquals(first, null));
            // {2, 1} against {1, 2} fails, so the order inside an inner list matters, not only its
            // contents.
            Assert.False(ListUtils.ListOfListEquals(first, new List<List<int>> { new List<int> { 2, 1 }, new List<int> { 3 } }));
            Assert.False(ListUtils.ListOfListEquals(first, new List<List<int>> { new List<int> { 1, 2 } }));
            Assert.False(ListUtils.ListOfListEquals(first, new List<List<int>> { new List<int> { 1, 2 }, null }));
        }
    }
}
