/*
 * Contract for an identified, named and versioned handler whose Convert takes from, to and data,
 * returns success as a bool and can fill a ref object.
 */
using System;
using System.Linq;

namespace CA.IPdfHandler
{
    public interface IPdfHandler
    {
        string Id { get; }
        string Name { get; }
        string Version { get; }
        bool Convert(string from, string to, object data, ref object ex);
    }
}
