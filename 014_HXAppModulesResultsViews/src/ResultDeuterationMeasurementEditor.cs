/*
 * Supplies a property grid editor that shows a list-of-enum property as a check combo box, plus
 * the converter between that list and comma-joined text. The editor fills its items from the
 * members of the list's element type, skipping any marked not browsable. It binds the box's
 * SelectedValue through the converter. Converting forward joins member names with commas, and
 * converting back splits the text and keeps only the names that parse.
 */
namespace HXApp.Modules.Results.Views
{
    using HXApp.Core.Domain;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using Xceed.Wpf.Toolkit;
    using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

    public class ResultDeuterationMeasurementCheckComboBoxEditor : TypeEditor<CheckComboBox>
    {
        protected override void SetValueDependencyProperty()
        {
            // The property is bound to the box's SelectedValue, which holds text, so values pass
            // through the converter below.
            this.ValueProperty = CheckComboBox.SelectedValueProperty;
        }

        protected override CheckComboBox CreateEditor()
        {
            return new CheckComboBox();
        }

        protected override void ResolveValueBinding(Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem propertyItem)
        {
            // Items are assigned before the base class sets up the value binding.
            this.Editor.ItemsSource = this.CreateItemsSource(propertyItem);
            base.ResolveValueBinding(propertyItem);
        }

        protected override IValueConverter CreateValueConverter()
        {
            return new ResultDeuterationMeasurementTypeFormatter();
        }

        protected System.Collections.IEnumerable CreateItemsSource(Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem propertyItem)
        {
            return GetEnumValues(propertyItem.PropertyType);
        }

        private static object[] GetEnumValues(Type genericListType)
        {
            // The property type is treated as a generic list, and its first type argument supplies
            // the choices, for example ResultDeuterationMeasurementType for a list of that enum.
            Type valueType = genericListType.GenericTypeArguments[0];
            var enumValues = new List<object>();
            if (valueType != null)
            {
                // An enum's members are its literal fields; its instance value field is not
                // literal and so is left out.
                foreach (var fieldInfo in valueType.GetFields().Where(f => f.IsLiteral))
                {
                    object[] attribs = fieldInfo.GetCustomAttributes(typeof(BrowsableAttribute), false);
                    // A member is skipped only when it carries exactly one BrowsableAttribute set
                    // to false; members with no such attribute are listed.
                    if (attribs.Length == 1)
                    {
                        BrowsableAttribute attrib = attribs[0] as BrowsableAttribute;
                        if (attrib != null && !attrib.Browsable) continue;
                    }

                    // For a static literal field, the object passed to GetValue is ignored.
                    enumValues.Add(fieldInfo.GetValue(valueType));
                }
            }

            return enumValues.ToArray();
        }
    }

    public class ResultDeuterationMeasurementTypeFormatter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IList<ResultDeuterationMeasurementType> deuterationMeasurementTypes = value as IList<ResultDeuterationMeasurementType>;
            if (deuterationMeasurementTypes != null)
            {
                // Enum members are joined by their names with a bare comma, for example two
                // members become "First,Second".
                return String.Join(",", deuterationMeasurementTypes);
            }

            return new List<ResultDeuterationMeasurementType>();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            List<ResultDeuterationMeasurementType> deuterationTypes = new List<ResultDeuterationMeasurementType>();
            string strList = value as string;
            if (strList != null && !String.IsNullOrEmpty(strList))
            {
                // Empty pieces from doubled or trailing commas are removed and unparsable names
                // dropped, so "A,,B,X" yields A and B when X is not a member.
                string[] strTypes = strList.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < strTypes.Length; i++)
                {
                    ResultDeuterationMeasurementType type;
                    if (Enum.TryParse<ResultDeuterationMeasurementType>(strTypes[i], out type))
                    {
                        deuterationTypes.Add(type);
                    }
                }
            }

            return deuterationTypes;
        }
    }
}
