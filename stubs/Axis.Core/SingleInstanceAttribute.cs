// Stand-in for the maker's Axis.Core library (not served): the marker that tells its dependency
// injection to create one shared instance of the class. Nothing here reads it.
using System;

namespace Axis.Core.DependencyInjection;

[AttributeUsage(AttributeTargets.Class)]
public sealed class SingleInstanceAttribute : Attribute
{
}
