/*
 * Sorts plan views with FloorNameComparer and checks that a mix of bare numbers, level names and
 * other names ends up in one fixed order.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace RevLink.Tests
{
    public class FloorNameComparerTests
    {
        [Fact]
        public void FloorsSortNumbersFirstThenByTheirDigitsThenByName()
        {
            var names = new[] { "Roof", "Level 10", "10", "basement", "Level 2", "2", "Mezzanine" };
            List<View> views = names.Select(n => (View)new ViewPlan { Name = n }).ToList();

            views.Sort(new FloorNameComparer());

            // Bare numbers come first by value, 2 before 10; basement precedes Level despite its
            // lower case, and Level 2 precedes Level 10.
            Assert.Equal(new[] { "2", "10", "basement", "Level 2", "Level 10", "Mezzanine", "Roof" }, views.Select(v => v.Name));
        }
    }
}
