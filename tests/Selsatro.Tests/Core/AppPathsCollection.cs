/*
 * AppPaths.Root is one static folder: every test class that points it elsewhere with UseRoot
 * joins this collection, so no two of them run at the same time.
 */
namespace Selsatro.Tests.Core;

[CollectionDefinition("AppPaths")]
public sealed class AppPathsCollection;
