// Stands in for the VBA project of IxnoLor.xlam, the add-in's companion workbook, which Excel would run and
// cannot here. Its two macros: IxnoLorLink keeps the object the add-in hands over, IxnoLorCommand calls that
// object back with a command text (so that a key that OnKey gives to the macro runs the add-in's command).

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ExcelStandIn
{
    internal sealed class IxnoLorXlam
    {
        public const string FileName = "IxnoLor.xlam";

        private object _link;

        public IReadOnlyDictionary<string, Func<object[], object>> Macros => new Dictionary<string, Func<object[], object>>(StringComparer.OrdinalIgnoreCase)
        {
            ["IxnoLorLink"] = args => { IxnoLorLink(VbaProjects.Expect(args, 1)[0]); return null; },
            ["IxnoLorCommand"] = args => { IxnoLorCommand(Convert.ToString(VbaProjects.Expect(args, 1)[0])); return null; },
        };

        /// <summary>Set link = obj</summary>
        private void IxnoLorLink(object obj) => _link = obj;

        /// <summary>link.RunCommand command, late bound as VBA calls an Object</summary>
        private void IxnoLorCommand(string command)
        {
            if (_link == null)
                throw new COMException("Object variable or With block variable not set", unchecked((int)0x800A005B));
            try
            {
                _link.GetType().InvokeMember("RunCommand", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, _link, new object[] { command });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            catch (MissingMethodException)
            {
                throw new COMException("Object doesn't support this property or method", unchecked((int)0x800A01B6));
            }
        }
    }
}
