using System.Collections.Generic;
using System.Windows.Browser;

namespace Jaldelio.NCryptoki
{
    /// <summary>
    /// A template: the <see cref="Jaldelio.NCryptoki.ObjectAttribute"/>s that an object is created, searched,
    /// generated or changed with.
    /// </summary>
    [ScriptableType]
    public class CryptokiCollection : List<ObjectAttribute>
    {
    }
}
