/*
 * A named row of a given height that holds its flow elements and starts with none.
 */
using System.Collections.Generic;

namespace WebAppTester.UI;

public class FlowRow
{
    public FlowRow()
    {
        Elements = new List<FlowElement>();
    }

    public string? Name { get; set; }
    public double Height { get; set; }
    public IList<FlowElement> Elements { get; }
}
