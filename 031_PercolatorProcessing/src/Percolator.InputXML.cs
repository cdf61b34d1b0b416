/*
 * Declares a one-method contract that turns an integer level into a sequence of strings.
 */
using System.Collections.Generic;

namespace Percolator.Processing
{
    interface IInputXMLElement
    {
        IEnumerable<string> ToXML(int level);
    }
}
