/*
 * Turns an exception and its nested causes into plain string data: a flattened list of the
 * exception tree, the first non-wrapper cause, per-exception dictionaries of simple custom
 * properties and of string-keyed Data entries, and formatted stack frame lines. JoinBookmark is
 * the shared walk that the property, data and innermost-cause helpers project over, so each
 * returned list has one entry per exception in that order. DeployConfig formats the stack trace
 * once through OrderStub, GetFrameLines and OrderXmlFile, then stores the lines in the exception's
 * Data under a fixed key, which GetDataEntries skips so the cache is not reported as data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Globalization;

namespace CoreLib
{
    public static class DeviceStream
    {
        private const string STACK_WITH_FRAME_INFO = "STACK_WITH_FRAME_INFO";

        /// <summary>
        /// Compared by exact type in IsNotWrapper, so subclasses of these types are not treated as
        /// wrappers.
        /// </summary>
        private static readonly Type[] wrapperExceptionTypes = { typeof(AggregateException), typeof(TargetInvocationException) };

        /// <summary>
        /// Property types, besides primitives, whose values GetCustomProperties copies; enums and
        /// nullable types are neither, so they are left out.
        /// </summary>
        private static Type[] simpleValueTypes = { typeof(string), typeof(decimal), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid), typeof(Uri) };

        /// <summary>
        /// True for TimeoutException, ApplicationException or anything derived from them, because
        /// the as casts accept subclasses, and for a type whose full name matches the string
        /// exactly; null yields false.
        /// </summary>
        public static bool HideDevice(Exception exception)
        {
            return exception as TimeoutException != null ||
                   exception as ApplicationException != null ||
                   exception?.GetType().FullName == "Remoting.ServiceNotFoundException";
        }

        /// <summary>
        /// Walks the InnerException chain outermost first, yielding lazily; an AggregateException
        /// with two or more inners is yielded, then each inner is flattened recursively in order,
        /// and with a single inner it is followed like any other exception. Example: Aggregate(A, B
        /// with inner C) yields Aggregate, A, B, C; a null argument yields nothing.
        /// </summary>
        public static IEnumerable<Exception> JoinBookmark(this Exception exception)
        {
            Exception current = exception;
            while (current != null)
            {
                if (current is AggregateException aggregate)
                {
                    var innerExceptions = aggregate.InnerExceptions;
                    var count = innerExceptions.Count;
                    if (count > 1)
                    {
                        yield return current;
                        foreach (Exception inner in innerExceptions)
                        {
                            IEnumerable<Exception> nestedExceptions = JoinBookmark(inner);
                            foreach (Exception nested in nestedExceptions)
                            {
                                yield return nested;
                            }
                        }
                        // The aggregate's own InnerException is its first inner, already covered
                        // above, so continuing the chain would repeat it.
                        yield break;
                    }
                }
                Exception next = current.InnerException;
                yield return current;
                current = next;
            }
        }

        /// <summary>
        /// First exception in JoinBookmark order whose exact type is not a wrapper type, or the
        /// argument itself when every entry is a wrapper; for TargetInvocationException wrapping X,
        /// the result is X.
        /// </summary>
        public static Exception EnableEditor(this Exception exception)
        {
            return exception.JoinBookmark().FirstOrDefault(IsNotWrapper) ?? exception;
        }

        private static bool IsNotWrapper(Exception exception)
        {
            return !wrapperExceptionTypes.Any(type => type == exception.GetType());
        }

        public static List<Dictionary<string, string>> UnregisterServer(this Exception exception)
        {
            // Exception's own public property names; a subclass property with one of these names
            // is dropped even if redeclared.
            PropertyInfo[] baseProperties = typeof(Exception).GetTypeInfo().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            return exception.JoinBookmark().Select(e => GetCustomProperties(e, baseProperties)).ToList();
        }

        private static Dictionary<string, string> GetCustomProperties(Exception exception, PropertyInfo[] baseProperties)
        {
            // Keeps readable public instance properties of simple type, so collections and nested
            // objects are never turned into strings.
            IEnumerable<PropertyInfo> properties = exception.GetType().GetTypeInfo()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(property => property.CanRead)
                .Where(property => !baseProperties.Any(baseProperty => baseProperty.Name == property.Name))
                .Where(property => property.PropertyType.GetTypeInfo().IsPrimitive || simpleValueTypes.Contains(property.PropertyType));

            var result = new Dictionary<string, string>();
            foreach (PropertyInfo property in properties)
            {
                // A throwing getter skips only that property, and null values are omitted rather
                // than stored.
                try
                {
                    object value = property.GetValue(exception);
                    if (value != null)
                    {
                        result[property.Name] = value.ToString();
                    }
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        public static List<Dictionary<string, string>> LoadPackage(this Exception exception)
        {
            // One dictionary per exception in JoinBookmark order, so entries line up index for
            // index with the UnregisterServer list.
            return exception.JoinBookmark().Select(GetDataEntries).ToList();
        }

        private static Dictionary<string, string> GetDataEntries(Exception exception)
        {
            var result = new Dictionary<string, string>();
            foreach (object key in exception.Data.Keys)
            {
                try
                {
                    string name = key.ToString();
                    // Only keys whose runtime type is string are copied and the frame-line cache
                    // is skipped; an exception while reading one entry drops just that entry.
                    if (name != STACK_WITH_FRAME_INFO && key.GetType() == typeof(string))
                    {
                        object value = exception.Data[key];
                        if (value != null)
                        {
                            result[name] = value.ToString();
                        }
                    }
                }
                catch
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Frames formatted before any failure in enumeration are kept; if none were produced, a
        /// single placeholder line is returned so callers never get an empty array.
        /// </summary>
        private static string[] GetFrameLines(this StackTrace stackTrace)
        {
            var frames = new List<string>();

            try
            {
                StackFrame[] stackFrames = stackTrace.GetFrames();

                if (stackFrames != null)
                {
                    foreach (StackFrame frame in stackFrames)
                    {
                        frames.Add(OrderXmlFile(frame));
                    }
                }
            }
            catch
            {
            }

            if (!frames.Any())
            {
                return new[] { "<Stack trace unavailable>" };
            }

            return frames.ToArray();
        }

        /// <summary>
        /// Builds one line from thirteen frame and method fields joined by dots, from the method
        /// signature through file, line, offsets and metadata token; each field is fetched through
        /// Sanitize, so one failing accessor yields &lt;n/a&gt; for that field instead of losing
        /// the line.
        /// </summary>
        public static string OrderXmlFile(this StackFrame frame)
        {
            try
            {
                MethodBase method = frame.GetMethod();

                IEnumerable<string> frameDetails = Sanitize(
                    () => method?.ToString(),
                    () => method?.Module.FullyQualifiedName,
                    () => method?.ReflectedType?.FullName,
                    () => method?.DeclaringType?.FullName,
                    () => method is MethodInfo methodInfo ? methodInfo.ReturnType?.FullName : typeof(void).FullName,
                    () => method?.Name,
                    () => string.Join(",", method?.SafeGetGenericArguments()?.Select(type => type.FullName) ?? new string[0]),
                    () => string.Join(",", method?.GetParameters()?.Select(parameter => parameter.ParameterType.FullName) ?? new string[0]),
                    () => frame.GetFileName(),
                    () => frame.GetFileLineNumber().ToString(CultureInfo.InvariantCulture),
                    () => frame.GetILOffset().ToString(CultureInfo.InvariantCulture),
                    () => frame.GetNativeOffset().ToString(CultureInfo.InvariantCulture),
                    () => method?.MetadataToken.ToString(CultureInfo.InvariantCulture));

                return string.Join(".", frameDetails);
            }
            catch (Exception ex)
            {
                // Reached only if getting the method or joining fails, because Sanitize already
                // absorbs errors from each field.
                return $"<Unable to get stack frame info ({ex.Message})>";
            }
        }

        /// <summary>
        /// Returns an empty array for a null or non-generic method or when reading the arguments
        /// throws, so the caller can join the result without checks.
        /// </summary>
        private static Type[] SafeGetGenericArguments(this MethodBase method)
        {
            if (method == null || !method.IsGenericMethod)
            {
                return new Type[0];
            }

            try
            {
                return method.GetGenericArguments();
            }
            catch
            {
                return new Type[0];
            }
        }

        /// <summary>
        /// Lazy: each provider runs only when its position is enumerated, here once by string.Join.
        /// Pipes become spaces, as in a|b to a b, and a null, whitespace or throwing result becomes
        /// &lt;n/a&gt;, so each provider contributes exactly one field.
        /// </summary>
        private static IEnumerable<string> Sanitize(params Func<string>[] valueProviders)
        {
            Func<string>[] providers = valueProviders;
            for (int index = 0; index < providers.Length; index++)
            {
                Func<string> next = providers[index];
                string nextValue = null;

                try
                {
                    nextValue = next()?.Replace('|', ' ');
                }
                catch
                {
                }

                var value = string.IsNullOrWhiteSpace(nextValue) ?
                    "<n/a>" :
                    nextValue;

                yield return value;
            }
        }

        /// <summary>
        /// Reads a non-public field of the given trace by reflection and uses it when it holds a
        /// non-empty StackTrace array; when the field is absent, empty or reading throws, only the
        /// given trace is used.
        /// </summary>
        public static string[] OrderStub(StackTrace stackTrace)
        {
            StackTrace[] traceItems = null;

            try
            {
                FieldInfo tracesField = typeof(StackTrace).GetField("_remoteStackTraceString", BindingFlags.NonPublic | BindingFlags.Instance);
                object tracesValue = tracesField?.GetValue(stackTrace);
                traceItems = tracesValue as StackTrace[];
            }
            catch
            {
            }

            if (traceItems == null || traceItems.Length == 0)
            {
                traceItems = new[] { stackTrace };
            }

            // Lines from all traces are concatenated in array order.
            var items =
                traceItems
                .SelectMany(GetFrameLines)
                .ToArray();

            return items;
        }

        /// <summary>
        /// Returns the cached lines when the key is present, the same array on each later call; a
        /// cached value that is not a string array gives null.
        /// </summary>
        public static string[] DeployConfig(this Exception exception)
        {
            if (exception.Data.Contains(STACK_WITH_FRAME_INFO))
            {
                return exception.Data[STACK_WITH_FRAME_INFO] as string[];
            }

            // The true argument requests file names and line numbers where symbol information is
            // available.
            var traceItems = OrderStub(new StackTrace(exception, true));

            // The cache lives in the exception's own Data, so it persists for every later caller
            // of the same instance.
            exception.Data[STACK_WITH_FRAME_INFO] = traceItems;

            return traceItems;
        }
    }
}
