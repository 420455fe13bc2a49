using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using allalor.common.log;
using allalor.common.utils;


namespace com.garrarel.snowstorm.rpc.utils
{
    /// <summary>
    /// Static helpers that coerce received RPC arguments into the parameter types a handler method
    /// declares, so the arguments can be passed to a reflective invoke.
    /// </summary>
    public static class DynamicInvocationUtils
    {
        #region Public Methods

        /// <summary>
        /// Rewrites parameters in place; a null array is left as is, and a count mismatch or an
        /// incompatible reference type throws before any invoke is attempted.
        /// </summary>
        public static void PrepareReflectiveInvokeParameters(MethodInfo methodToInvoke, ref object[] parameters)
        {
            if (methodToInvoke == null)
                throw new ArgumentNullException("methodToInvoke");

            if (parameters == null)
                return;

            var methodInfoParameters = methodToInvoke.GetParameters();
            var methodInfoParametersCount = methodInfoParameters.Length;
            var parametersLength = parameters.Length;
            // The count must match exactly; optional or params parameters are not expanded here.
            if (methodInfoParametersCount != parametersLength)
            {
                var errorMsg =
                    string.Format(
                        "\r\n" +
                        "##################################################\r\n" +
                        "The method \"{0}\" expects {1}x parameters but it received {2}x.\r\n" +
                        "\tmethod signature  :\t{3}\r\n" +
                        "\tactual parameters :\t{4}\r\n" +
                        "Either you method signature is incorrect, or the server side procedure return value does not match the expected parameters." +
                        "\r\n" +
                        "##################################################",
                        methodToInvoke.Name, methodInfoParametersCount, parametersLength, methodToInvoke.ToStringSignature(), parameters.ToStringElement());
                throw new TargetParameterCountException(errorMsg);
            }
            
            // possible conversions:
            // 1. a list to another subtype of list (generic or not), as long as the underlying types can be processed
            for (var i = 0; i < parametersLength; ++i)
            {
                var parameter = parameters[i];

                // Null is passed through unchecked, so a null reaching a value-type parameter
                // fails only at invoke time.
                if (parameter == null)
                    //param is null nothing to do here
                    continue;

                var expectedType = methodInfoParameters[i].ParameterType;

                var actualType = parameter.GetType();

                //a list is there, and the method wants a non-array type
                if ((parameter is IList) && (!actualType.IsArray) && !expectedType.IsAssignableFrom(actualType))
                {
                    // a list cannot be a list (e.g., received a List<T> but needs a List<int>)
                    try
                    {
                        // A non-array IList the parameter cannot take goes through here, so a List
                        // parameter is required; an expected type that is not a List<> throws
                        // ArgumentException, which this catch does not intercept.
                        parameters[i] = SwitchListType((IList) parameter, expectedType);
                        continue;
                    }
                    catch (OverflowException e)
                    {
                        // On overflow no invoke is attempted: the error names the parameter.
                        throw new OverflowException(string.Format(
                            "Failed to convert value '{0}' into a '{1}' for parameter '{2}' of method '{3}' (internal primitive overflowed when converting)",
                            parameter, expectedType, methodInfoParameters[i].Name, methodToInvoke.Name), e);
                    }
                }
                else if (actualType.IsValueType && expectedType.IsValueType)
                {
                    // 2. a value type received as one type will be converting to a more naturals lowlevel v ersion, e.g., long -> int
                    try
                    {
                        // Example: a long 5 received for an int parameter becomes int 5; a long
                        // 3000000000 overflows Int32 and throws instead.
                        parameters[i] = ConvertValueTypes((ValueType) parameter, expectedType);
                        continue;
                    }
                    catch (OverflowException e)
                    {
                        throw new OverflowException(string.Format(
                            "Failed to convert value '{0}' into a '{1}' for parameter '{2}' of method '{3}' (internal primitive overflowed when converting)",
                            parameter, expectedType, methodInfoParameters[i].Name, methodToInvoke.Name), e);
                    }
                }
                else
                {
                    // 3. only reference types may be cast, for all else it should be strict type matching
                    var parameterIsRetypable = expectedType.IsAssignableFrom(actualType);
                    // Only reference assignability is checked here, so a subclass or an interface
                    // implementation is accepted without conversion.
                    if (parameterIsRetypable)
                        continue;

                    var errorMsg =
                        string.Format(
                            "\r\n" +
                            "##################################################\r\n" +
                            "Parameter Type mismatch. Cannot invoke method.\r\n" +
                            "\tmethod signature : {0}\r\n" +
                            "Parameter \"{1}\" is expected to be of Type '{2}' but an argument of Type '{3}' was received instead.\r\n" +
                            "##################################################",
                            methodToInvoke.ToStringSignature(), methodInfoParameters[i].Name, expectedType,
                            actualType
                            );
                    throw new FormatException(errorMsg);
                }
            }
        }


        #endregion

        #region Private Methods

        // Note: AFAIK, this is **not** possible with generics: you cannot constrain generics to value types only
        //       nor apply coercion without knowing the target type before hand
        private static ValueType ConvertValueTypes(ValueType receivedValue, Type newType)
        {
            // Checked in order and returned on the first match; only one target type can match, so
            // the order does not affect the result.
            if (newType == typeof (float))
            {
                // Convert.ToSingle may lose precision for large integers or doubles without
                // throwing.
                return Convert.ToSingle(receivedValue);
            } //lol first-in-first-serve
            if (newType == typeof (double))
            {
                return Convert.ToDouble(receivedValue);
            }
            if (newType == typeof (Int16))
            {
                return Convert.ToInt16(receivedValue);
            }
            if (newType == typeof (Int32))
            {
                // Convert rounds fractional values to the nearest even integer, so 2.5 becomes 2,
                // and throws OverflowException when out of range.
                return Convert.ToInt32(receivedValue);
            }
            if (newType == typeof (Int64))
            {
                return Convert.ToInt64(receivedValue);
            }
            if (newType == typeof (UInt16))
            {
                return Convert.ToUInt16(receivedValue);
            }
            if (newType == typeof (UInt32))
            {
                return Convert.ToUInt32(receivedValue);
            }
            if (newType == typeof (UInt64))
            {
                return Convert.ToUInt64(receivedValue);
            }
            if (newType == typeof (Byte))
            {
                return Convert.ToByte(receivedValue);
            }
            if (newType == typeof (SByte))
            {
                return Convert.ToSByte(receivedValue);
            }
            if (newType == typeof (Boolean))
            {
                // Numeric to bool maps zero to false and any other value to true.
                return Convert.ToBoolean(receivedValue);
            } //although, technically, this shouldn't happen in most cases :)
            // Unlisted value types such as decimal, char or enums are returned unchanged, so a
            // mismatch then surfaces at invoke.
            return receivedValue;
        }


        // i.e., convert an actual List<long> to a List<int>, so the original list can be used as a method parameter
        private static IList SwitchListType(IList list, Type newListType)
        {
            // The target must be a closed List<T>; other generic collections and arrays are
            // rejected.
            if (!newListType.IsGenericType)
            {
                throw new ArgumentException(string.Format("Type to cast to ({0}) is not generic and thus cannot be a List<...> type. Check your response handler.", newListType));
            }

            if (newListType.GetGenericTypeDefinition() != typeof (List<>))
            {
                throw new ArgumentException(string.Format("Type to cast to ({0}) is not a List<...> type. Check your response handler.", newListType));
            }

            // An exact type match returns the same instance, not a copy.
            if (list.GetType() == newListType)
            {
                return list;
            }

            var newListInnerType = newListType.GetGenericArguments()[0];

            var currentCount = list.Count;

            // The count is only initial capacity; the list starts empty and is filled below.
            var ilist = (IList) Activator.CreateInstance(newListType, currentCount);

            for (var i = 0; i < currentCount; ++i)
            {
                var element = list[i];

                // Elements are converted one by one, so a List<object> holding longs can become a
                // List<int>; an overflow in any element aborts the whole list.
                if (element != null && element.GetType().IsValueType)
                {
                    //bam! valuetype-to-valuetype conversion zZZZzzzzXXXxxx
                    var convertedValue = ConvertValueTypes((ValueType) element, newListInnerType);
                    ilist.Add(convertedValue);
                }
                else
                {
                    //non value type

                    //couldnt help it, had to do it..
                    try
                    {
                        // Reference elements must already match the inner type; IList.Add throws
                        // ArgumentException otherwise.
                        ilist.Add(element);
                    }
                    catch (Exception e)
                    {
                        //poor mans version handling for regular lists and unity's infinitely-broken-when-trying-to-serialize lists (but there might be more rules ahead anyways)
                        var listElement = element as IList;
                        if (listElement != null)
                            Log.Error("corrupt list => t={0}", listElement.ListDump());
                        else
                            Log.Error("corrupt element => t={0}", element);

                        // Rethrown as a plain Exception, which the OverflowException handler of
                        // the caller does not catch.
                        throw new Exception("source list is corrupt...", e);
                    }
                }
            }

            return ilist;
        }

        #endregion
    }
}
