/*
 * Builds the text of a filter expression from a chosen event property, an operator and a value.
 * Choosing a property picks the operator set that suits its .NET type, fills a list of enum names
 * when the type is an enum, selects the first operator and value, and rebuilds the filter.
 * Changing the operator, the typed value or the selected enum values rebuilds it too. RecalcFilter
 * is the only place that assembles Filter, so every setter that affects the expression ends by
 * calling it. A non-null Values array switches the dialog from free text to a choice among enum
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using GalaSoft.MvvmLight;
using Lorvinor.Recorder.Core.Dissector;
using Lorvinor.Recorder.RecorderUI.Properties;
using Lorvinor.Recorder.Evaluation.Serialization;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    /// <summary>
    /// ViewModel for the AddFilterDialog to edit and validate a filter definition.
    /// </summary>
    public class AddFilterDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// The candidates come from LoggerEventPropertyViewModel.RootsForFilter on every read.
        /// </summary>
        public LoggerEventPropertyViewModel[] Properties => LoggerEventPropertyViewModel.RootsForFilter;

        private string _filter;
        private LoggerEventPropertyViewModel _selectedProperty;
        /// <summary>
        /// Replaced as a whole each time the property changes, and null when the property's type
        /// matches none of the known cases.
        /// </summary>
        private Operator[] _operators;
        private Operator _selectedOperator;
        /// <summary>
        /// Non-null only for enum properties; IsEnumerableValue and IsEditableValue are both
        /// derived from whether it is null.
        /// </summary>
        private string[] _values;
        private string _value;
        /// <summary>
        /// Holds the enum names picked in the list; set operators join all of them, the other
        /// operators use only the first.
        /// </summary>
        private string[] _selectedEnumValues;

        public LoggerEventPropertyViewModel SelectedProperty
        {
            get => _selectedProperty;
            set {
                // The work below runs only when Set reports a real change, so choosing the same
                // property again leaves operators and value untouched.
                if (Set(() => SelectedProperty, ref _selectedProperty, value))
                {
                    // find operators for selected filter
                    Operator[] operators = null;
                    string[] values = null;

                    var prop = _selectedProperty;
                    if (prop != null)
                    {
                        // Type checks are exact, except for the KnxAddress branch, so a numeric
                        // type not listed here, such as long, gets no operators and the filter
                        // becomes just the path.
                        if (prop.Type == typeof(string))
                        {
                            operators = new []
                            {
                                new Operator("=", Resources.FilterOp_Description_EqualTo),
                                new Operator("!=", Resources.FilterOp_Description_NotEqualTo),
                                new Operator("~", Resources.FilterOp_Description_Matches),
                                new Operator("!~", Resources.FilterOp_Description_NotMatches),
                                new Operator("?", Resources.FilterOp_Description_Contains),
                                new Operator("!?", Resources.FilterOp_Description_NotContains),
                            };
                        }
                        else if (prop.Type == typeof(IReadOnlyList<string>))
                        {
                            // A string list supports only containment, so it gets just the
                            // contains and not-contains operators.
                            operators = new[]
                            {
                                new Operator("?", Resources.FilterOp_Description_Contains),
                                new Operator("!?", Resources.FilterOp_Description_NotContains),
                            };
                        }
                        else if (prop.Type == typeof(byte) ||
                            prop.Type == typeof(ushort) ||
                            prop.Type == typeof(uint) ||
                            prop.Type == typeof(sbyte) ||
                            prop.Type == typeof(short) ||
                            prop.Type == typeof(int))
                        {
                            operators = new []
                            {
                                new Operator("=", Resources.FilterOp_Description_EqualTo),
                                new Operator("!=", Resources.FilterOp_Description_NotEqualTo),
                                new Operator(">", Resources.FilterOp_Description_GreaterThan),
                                new Operator(">=", Resources.FilterOp_Description_GreaterThanOrEqualTo),
                                new Operator("<", Resources.FilterOp_Description_LessThan),
                                new Operator("<=", Resources.FilterOp_Description_LessThanOrEqualTo),
                            };
                        }
                        else if (typeof(KnxAddress).IsAssignableFrom(prop.Type))
                        {
                            // Addresses get the numeric comparisons plus the set operators ":" and
                            // "!:", which RecalcFilter writes with a bracketed value list.
                            operators = new[]
                            {
                                new Operator("=", Resources.FilterOp_Description_EqualTo),
                                new Operator("!=", Resources.FilterOp_Description_NotEqualTo),
                                new Operator(">", Resources.FilterOp_Description_GreaterThan),
                                new Operator(">=", Resources.FilterOp_Description_GreaterThanOrEqualTo),
                                new Operator("<", Resources.FilterOp_Description_LessThan),
                                new Operator("<=", Resources.FilterOp_Description_LessThanOrEqualTo),
                                new Operator(":", Resources.FilterOp_Description_ElementOf),
                                new Operator("!:", Resources.FilterOp_Description_NotElementOf),
                            };
                        }
                        else if (prop.Type.IsEnum)
                        {
                            operators = new[]
                            {
                                new Operator("=", Resources.FilterOp_Description_EqualTo),
                                new Operator("!=", Resources.FilterOp_Description_NotEqualTo),
                                new Operator(":", Resources.FilterOp_Description_ElementOf),
                                new Operator("!:", Resources.FilterOp_Description_NotElementOf),
                            };

                            // Each enum name is looked up under the key "EnumName_" + type name +
                            // "_" + name; for a member Bar of enum Foo whose key resolves to text
                            // T, the entry reads "T (Bar)", otherwise just "Bar".
                            values = Enum.GetNames(prop.Type).Select(n =>
                            {
                                var loc = Resources.ResourceManager.GetString("EnumName_" + prop.Type.Name + "_" + n);
                                if (loc != null)
                                {
                                    return loc + " (" + n + ")";
                                }
                                return n;
                            }).ToArray();
                        }
                        else if (prop.Type == typeof(bool))
                        {
                            // Booleans get no value: an empty operator means true and "!" means
                            // false, which RecalcFilter turns into a prefix.
                            operators = new[]
                            {
                                new Operator("", Resources.FilterOp_Description_IsTrue),
                                new Operator("!", Resources.FilterOp_Description_IsFalse),
                            };
                        }
                    }

                    // Operators is updated before SelectedOperator, so the first entry of the new
                    // array is picked; that setter already rebuilds the filter whenever the
                    // operator changes.
                    Operators = operators;
                    SelectedOperator = operators?.FirstOrDefault();
                    Values = values;
                    // Value is overwritten only when the new property has an enum list; otherwise
                    // the text typed for the earlier property stays and feeds into the rebuilt
                    // filter.
                    if (values != null)
                    {
                        Value = values.FirstOrDefault();
                    }
                    // This final rebuild puts the new property's path into Filter even when none
                    // of the setters above reported a change, for example when both the old and
                    // the new operator are null.
                    RecalcFilter();
                }   
            }
        }

        public Operator[] Operators
        {
            get => _operators;
            set => Set(() => Operators, ref _operators, value);
        }

        public Operator SelectedOperator
        {
            get => _selectedOperator;
            set
            {
                if (Set(() => SelectedOperator, ref _selectedOperator, value))
                {
                    RecalcFilter();

                    // Set-ness depends only on the operator, so the view is told to re-read
                    // IsSetOperator here.
                    RaisePropertyChanged(() => IsSetOperator);
                }
            }
        }

        public string[] Values
        {
            get => _values;
            set
            {
                if (Set(() => Values, ref _values, value))
                {
                    // Both flags come from the same field, so they are always opposite and change
                    // together.
                    RaisePropertyChanged(() => IsEditableValue);
                    RaisePropertyChanged(() => IsEnumerableValue);
                }
            } 
        }

        public bool IsEnumerableValue => _values != null;

        public bool IsEditableValue => _values == null;

        /// <summary>
        /// Only ":" and "!:" count as set operators; they make RecalcFilter wrap the value in
        /// square brackets.
        /// </summary>
        public bool IsSetOperator => SelectedOperator != null && (SelectedOperator.Op == ":" || SelectedOperator.Op == "!:");

        public string Value
        {
            get => _value;
            set
            {
                if (Set(() => Value, ref _value, value)) {
                    RecalcFilter();
                }
            }
        }

        public string[] SelectedEnumValues
        {
            get => _selectedEnumValues;
            set {
                if (Set(() => SelectedEnumValues, ref _selectedEnumValues, value))
                {
                    RecalcFilter();
                }
            }
        }

        /// <summary>
        /// Gets a string to be used to create a <see cref="FilterViewModel"/> object to be added to the filter list.
        /// </summary>
        public string Filter
        {
            get => _filter;
            set => Set(() => Filter, ref _filter, value);
        }

        /// <summary>
        /// Recalculates <see cref="Filter"/> from the current Path, Operator and Value.
        /// All operators require a path to be selected.
        /// </summary>
        private void RecalcFilter()
        {
            var filter = new StringBuilder();

            var prop = SelectedProperty;
            if (prop != null)
            {
                // Negation applies only to a bool property with the "!" operator; it gives "!Path"
                // and skips the operator and value parts.
                bool isNegation = prop.Type == typeof(bool) && SelectedOperator != null && SelectedOperator.Op == "!";

                if (isNegation)
                {
                    filter.Append("!");
                }

                filter.Append(prop.Path);

                // The empty true-operator of a bool leaves just the path.
                if (!isNegation && !string.IsNullOrEmpty(SelectedOperator?.Op))
                {
                    filter.Append(" ");
                    filter.Append(SelectedOperator.Op);
                    filter.Append(" ");

                    if (IsSetOperator)
                    {
                        // "in" or "!in" operator
                        filter.Append("[");

                        // With an enum list and picked entries A and B, the result reads "Path :
                        // [A,B]"; otherwise the typed value goes between the brackets, and blank
                        // input leaves them empty.
                        if (IsEnumerableValue && _selectedEnumValues != null)
                        {
                            filter.Append(string.Join(",", _selectedEnumValues));
                        }
                        else if (!string.IsNullOrWhiteSpace(Value))
                        {
                            filter.Append(Value);
                        }

                        filter.Append("]");
                    }
                    else if (IsEnumerableValue && _selectedEnumValues != null && _selectedEnumValues.Any()) 
                    {
                        filter.Append(_selectedEnumValues.First());
                    }
                    else if (string.IsNullOrWhiteSpace(Value))
                    {
                        // A blank value becomes an explicit empty string literal for string
                        // properties only; for other types nothing follows the operator.
                        if (prop.Type == typeof(string))
                        {
                            filter.Append("\"\"");
                        }
                    }
                    else if (Value.StartsWith("\"") || Value.StartsWith("'"))
                    {
                        // in quotes, nothing to quote
                        filter.Append(Value);
                    }
                    else if (Regex.IsMatch(Value, @"^[\d\w\./]+$"))
                    {
                        filter.Append(Value);
                    } 
                    else
                    {
                        filter.Append("\"" + Value + "\"");
                    }
                }
            }

            Filter = filter.ToString();
        }

        /// <summary>
        /// Contains information about an operator.
        /// </summary>
        public class Operator
        {
            private readonly string _op;
            private readonly string _description;

            public Operator(string op, string description)
            {
                _op = op;
                _description = description;
            }

            /// <summary>
            /// Gets the operator (=, !=, in, matches,...), but without any value.
            /// </summary>
            public string Op => _op;

            public string Description => _description;

            /// <summary>
            /// For example "&gt;=" with description d prints "&gt;= (d)"; with a null description
            /// only the operator prints. For the bool true-operator the text starts with a space
            /// because the operator is empty.
            /// </summary>
            public override string ToString()
            {
                var text = new StringBuilder(_op);
                if (_description != null)
                {
                    text.Append(" (");
                    text.Append(_description);
                    text.Append(")");
                }

                return text.ToString();
            }
        }
    }
}
