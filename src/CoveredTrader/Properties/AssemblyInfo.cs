using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("CoveredTrader.Tests")]
