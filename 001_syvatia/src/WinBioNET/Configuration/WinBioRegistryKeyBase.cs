/*
 * Copies an object's public instance fields to and from a registry key by reflection, using each
 * field name as the registry value name. Read and Write walk the same field list and convert Guid
 * and enum fields, so what Write stores can be read back by Read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace WinBioNET.Configuration
{
    public class WinBioRegistryKeyBase
    {
        private IEnumerable<FieldInfo> GetFields()
        {
            return this.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
        }

        public void Read(RegistryKey key)
        {
            foreach (FieldInfo field in this.GetFields())
            {
                object value = key.GetValue(field.Name);

                // Guids are stored as text, so they are parsed back with the type's converter;
                // every other value is assigned as returned, so a field's type must match the
                // stored data.
                if (field.FieldType == typeof(Guid))
                {
                    value = TypeDescriptor.GetConverter(field.FieldType).ConvertFrom(value);
                }

                field.SetValue(this, value);
            }
        }

        public void Write(RegistryKey key)
        {
            foreach (FieldInfo field in this.GetFields())
            {
                object value = field.GetValue(this);

                // Enums are stored as their underlying number; for example, a member with value 2
                // becomes the int 2.
                if (field.FieldType.IsEnum)
                {
                    value = Convert.ChangeType(value, field.FieldType.GetEnumUnderlyingType());
                }

                if (field.FieldType == typeof(Guid))
                {
                    // Format "D" gives 32 hex digits in hyphenated groups without braces,
                    // upper-cased here.
                    value = ((Guid)value).ToString("D").ToUpperInvariant();
                }

                key.SetValue(field.Name, value);
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            foreach (FieldInfo field in this.GetFields())
            {
                sb.AppendFormat("{0}: {1}\n", field.Name, field.GetValue(this));
            }

            return sb.ToString();
        }
    }
}
