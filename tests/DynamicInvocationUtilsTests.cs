/*
 * Checks PrepareReflectiveInvokeParameters, which RPCRouter uses to turn a reply's values into
 * arguments a handler can take. Each test passes an object array by ref with a private static
 * method's MethodInfo. It then asserts on the rewritten array or on the exception type and
 * message.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using com.garrarel.snowstorm.rpc.utils;
using Xunit;

namespace com.garrarel.snowstorm.rpc.tests
{
    public class DynamicInvocationUtilsTests
    {
        /// <summary>
        /// Its parameters cover narrowing a number, a double to a float, an object list to a typed
        /// list, a reference type and a string.
        /// </summary>
        private static void Handler(int count, float ratio, List<int> ids, Exception error, string name) { }

        private static void ListHandler(IEnumerable<long> values) { }

        private static readonly MethodInfo handler =
            typeof(DynamicInvocationUtilsTests).GetMethod("Handler", BindingFlags.Static | BindingFlags.NonPublic);

        [Fact]
        public void ConvertsValuesAndListsToTheParameterTypes()
        {
            var error = new ArgumentException();
            var parameters = new object[] { 5L, 0.5, new List<object> { 1L, 2 }, error, null };
            DynamicInvocationUtils.PrepareReflectiveInvokeParameters(handler, ref parameters);

            // 5L becomes int 5, the double 0.5 becomes 0.5f and the mixed list {1L, 2} becomes
            // List<int>; the exception and the null pass as they are. The Invoke call then shows
            // the array fits the method.
            Assert.Equal(new object[] { 5, 0.5f, new List<int> { 1, 2 }, error, null }, parameters);
            handler.Invoke(null, parameters);

            // A list the parameter can take as it is passes unchanged.
            var values = new List<long> { 3000000000L };
            var forInterface = new object[] { values };
            DynamicInvocationUtils.PrepareReflectiveInvokeParameters(
                typeof(DynamicInvocationUtilsTests).GetMethod("ListHandler", BindingFlags.Static | BindingFlags.NonPublic), ref forInterface);
            // Assert.Same checks identity, so a List<long> given for IEnumerable<long> must not be
            // replaced.
            Assert.Same(values, forInterface[0]);
        }

        [Fact]
        public void OverflowThrowsNamingTheParameter()
        {
            // 3000000000 is above int's maximum of 2147483647. Converting it for count must fail
            // with a message that names the parameter and the method.
            var value = new object[] { 3000000000L, 1f, null, null, "n" };
            Assert.Contains("parameter 'count' of method 'Handler'", Assert.Throws<OverflowException>(
                () => DynamicInvocationUtils.PrepareReflectiveInvokeParameters(handler, ref value)).Message);
            // Here the overflow is inside the list, so the message must name ids.
            var list = new object[] { 1, 1f, new List<object> { 4000000000L }, null, "n" };
            Assert.Contains("parameter 'ids' of method 'Handler'", Assert.Throws<OverflowException>(
                () => DynamicInvocationUtils.PrepareReflectiveInvokeParameters(handler, ref list)).Message);
        }

        [Fact]
        public void MismatchesThrow()
        {
            // One value for five parameters is a count mismatch.
            var tooFew = new object[] { 1 };
            Assert.Throws<TargetParameterCountException>(() => DynamicInvocationUtils.PrepareReflectiveInvokeParameters(handler, ref tooFew));
            var wrongReference = new object[] { 1, 1f, null, "not an exception", "n" };
            Assert.Throws<FormatException>(() => DynamicInvocationUtils.PrepareReflectiveInvokeParameters(handler, ref wrongReference));
            // A list given for the string parameter is expected to fail with ArgumentException.
            var listForString = new object[] { 1, 1f, null, null, new List<object>() };
            Assert.Throws<ArgumentException>(() => DynamicInvocationUtils.PrepareReflectiveInvokeParameters(handler, ref listForString));
        }
    }
}
