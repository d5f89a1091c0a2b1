[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Personnel.Tests")]
