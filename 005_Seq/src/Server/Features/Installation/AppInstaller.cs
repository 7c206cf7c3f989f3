/*
 * Builds a HostedApp description from a .NET type marked with SeqApp. It copies the attribute's
 * name, description and reprocessing flag, then adds one setting for each public instance property
 * marked with SeqAppSetting. Each setting's input type is taken from the attribute, or, when the
 * attribute says Auto, inferred from the property type using three lookup sets for integer,
 * decimal and boolean types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Seq.Apps;
using Seq.Server.Data.Documents.Apps;

namespace Seq.Server.Features.Installation
{
    class AppInstaller
    {
        /// <summary>
        /// Each type is listed with its nullable form, so a nullable property maps to the same
        /// input type as its plain form.
        /// </summary>
        static readonly HashSet<Type> IntegerTypes = new HashSet<Type>
        {
            typeof(short), typeof(short?),
            typeof(ushort), typeof(ushort?),
            typeof(int), typeof(int?),
            typeof(uint), typeof(uint?),
            typeof(long), typeof(long?),
            typeof(ulong), typeof(ulong?)
        };

        /// <summary>
        /// float and double sit here with decimal, so all three map to the Decimal setting type.
        /// </summary>
        static readonly HashSet<Type> DecimalTypes = new HashSet<Type>
        {
            typeof(float), typeof(double), typeof(decimal),
            typeof(float?), typeof(double?), typeof(decimal?)
        };

        static readonly HashSet<Type> BooleanTypes = new HashSet<Type>
        {
            typeof(bool), typeof(bool?)
        };
        
        public static HostedApp ConfigureFromUser(Type type)
        {
            if (type == null) throw new ArgumentNullException("type");
            // A null type throws ArgumentNullException; a type without the attribute throws
            // ArgumentException.
            var sa = type.GetCustomAttribute<SeqAppAttribute>();
            if (sa == null)
                throw new ArgumentException("The provided type '" + type + "' is not marked with [SeqApp]");

            var app = new HostedApp(sa.Name, type.FullName)
            {
                Description = sa.Description,
                AllowReprocessing = sa.AllowReprocessing
            };

            foreach (var setting in GetAvailableSettings(type))
                app.AvailableSettings.Add(setting);

            return app;
        }

        static IEnumerable<AppSetting> GetAvailableSettings(Type mainReactorType)
        {
            // The query runs only when ConfigureFromUser enumerates it, and properties without the
            // attribute are skipped.
            return from p in mainReactorType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                let attr = p.GetCustomAttribute<SeqAppSettingAttribute>()
                where attr != null
                select
                    new AppSetting(p.Name, attr.IsOptional)
                    {
                        DisplayName = attr.DisplayName,
                        HelpText = attr.HelpText,
                        Type = attr.InputType == SettingInputType.Auto ? 
                            GetSettingType(p.PropertyType) : 
                            (AppSettingType) Enum.Parse(typeof (AppSettingType), attr.InputType.ToString())
                    };
        }

        static AppSettingType GetSettingType(Type type)
        {
            if (IntegerTypes.Contains(type))
                return AppSettingType.Integer;

            if (DecimalTypes.Contains(type))
                return AppSettingType.Decimal;

            if (BooleanTypes.Contains(type))
                return AppSettingType.Checkbox;
            
            // Any other property type, such as string or an enum, falls back to a text input.
            return AppSettingType.Text;
        }
    }
}
