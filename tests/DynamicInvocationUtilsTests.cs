using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using com.garrarel.snowstorm.rpc.utils;
using Xunit;

namespace com.garrarel.snowstorm.rpc.tests
{
    public class DynamicInvocationUtilsTests
    {
        private static void Handler(int count, float ratio, List<int> ids, Exception error, string name) { }

        private static readonly MethodInfo handler =
            typeof(DynamicInvocationUtilsTests).GetMethod("Handler", BindingFlags.Static | BindingFlags.NonPublic);

        [Fact]
        public void ConvertsValuesAndListsToTheParameterTypes()
        {
            var error = new ArgumentException();
            var parameters = new object[] { 5L, 0.5, new List<object> { 1L, 2 }, error, null };
            DynamicInvocationUtils.PrepareReflectiveInvokeParameters(handler, ref parameters);

            Assert.Equal(new object[] { 5, 0.5f, new List<int> { 1, 2 }, error, null }, parameters);
            handler.Invoke(null, parameters);
        }

        [Fact]
        public void OverflowIsLoggedAndTheValueKept()
        {
            var log = new StringWriter();
            Console.SetOut(log);
            var parameters = new object[] { 3000000000L, 1f, new List<object> { 4000000000L }, null, "n" };
            DynamicInvocationUtils.PrepareReflectiveInvokeParameters(handler, ref parameters);

            Assert.Equal(3000000000L, parameters[0]);
            Assert.IsType<List<object>>(parameters[2]);
            Assert.Contains("parameter 'count' of method 'Handler'", log.ToString());
            Assert.Contains("parameter 'ids' of method 'Handler'", log.ToString());
        }

        [Fact]
        public void MismatchesThrow()
        {
            var tooFew = new object[] { 1 };
            Assert.Throws<TargetParameterCountException>(() => DynamicInvocationUtils.PrepareReflectiveInvokeParameters(handler, ref tooFew));
            var wrongReference = new object[] { 1, 1f, null, "not an exception", "n" };
            Assert.Throws<FormatException>(() => DynamicInvocationUtils.PrepareReflectiveInvokeParameters(handler, ref wrongReference));
            var listForString = new object[] { 1, 1f, null, null, new List<object>() };
            Assert.Throws<ArgumentException>(() => DynamicInvocationUtils.PrepareReflectiveInvokeParameters(handler, ref listForString));
        }
    }
}
