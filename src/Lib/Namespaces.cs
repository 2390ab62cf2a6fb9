/*
 * Namespaces that files name in using directives but that hold no type the
 * program uses.
 */
namespace BRANENO.Lib.Analysis { }
namespace BRANENO.Lib.Model { }
namespace BRANENO.Lib.Base { }
namespace BRANENO.Lib.Pixel { }
namespace BRANENO.Lib.Count { }
namespace BRANENO.Lib.Dab { }
namespace BRANENO.Lib.Enum { }
namespace BRANENO.Lib.IO { }
namespace BRANENO.Lib.Random { }
namespace BRANENO.Lib.Sample { }
namespace BRANENO.Lib.Sort { }
namespace BRANENO.Lib.Table.Create { }
namespace BRANENO.Lib.Table.ListExtension { }
namespace BRANENO.Lib.LayerEx { }
namespace BRANENO.Lib.Pad { }
namespace BRANENO.Lib.Directory { }
namespace BRANENO.Lib.Graphix { }
namespace BRANENO.Lib.VkHook { }
