// Stand-in for the maker's Axis.Core library (not served): only the contract member this project
// calls. FailException builds the exception that the caller throws for a broken assumption.
using System;

namespace Axis.Core.Contracts;

public static class Asserter
{
    public static Exception FailException(string message) => new InvalidOperationException(message);
}
