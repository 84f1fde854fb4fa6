using System;
using System.Collections.Generic;
using System.Linq;
using System.Net; // For WebUtility.UrlDecode
using System.Reflection;
using Eto.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq; // For JToken and converting to specific types
using Raven.CanvasUI;
using Raven.Core.Services;
using Raven.Core.Services.Native;
using Raven.Core.Utils;
using Raven.Core.Configuration;
using Raven.Core.Dto;

namespace Raven.WebChat.WebView {
    /// <summary>
    /// Bridges the web chat page and PublishedFunctions: it pushes a manifest of the exposed
    /// methods to the page, and it turns raven: scheme navigations into method calls whose results
    /// go back through window.__resolveRavenBridgeCall.
    /// </summary>
    public class WebViewJsBridge {
        private readonly PublishedFunctions _api;
        private readonly IJsExecutor _jsExecutor;
        private const string RavenUriScheme = "raven";

        public WebViewJsBridge(IJsExecutor jsExecutor, PublishedFunctions api) {
            _jsExecutor = jsExecutor ?? throw new ArgumentNullException(nameof(jsExecutor));
            _api = api ?? throw new ArgumentNullException(nameof(api));
        }

        /// <summary>
        /// Returns the JSON schema type name for a parameter or property, and sets itemsSchema when
        /// the type is array-like. An explicit JsonType on the attribute always wins over
        /// inspecting the C# type.
        /// </summary>
        private string MapCSharpTypeToJsonSchemaType(Type csharpType, RavenParamAttribute paramAttr, out JsonSchemaProperty itemsSchema, int depth = 0, HashSet<Type> visited = null) {
            itemsSchema = null;

            // Priority to explicit JsonType in RavenParamAttribute if provided
            if (!string.IsNullOrEmpty(paramAttr?.JsonType)) {
                // An explicit "array" still builds item schemas when the C# type shows its element
                // type. Any other explicit JsonType is returned with no items schema.
                if (paramAttr.JsonType == "array") {
                    Type elementType = ExtractCollectionElementType(csharpType);
                    if (elementType != null) {
                        itemsSchema = BuildItemsSchemaForElementType(elementType, depth, visited);
                    }
                }
                return paramAttr.JsonType;
            }

            // Fallback to C# type inspection if JsonType is not explicitly set or is null
            if (csharpType == typeof(string)) return "string";
            if (csharpType == typeof(int) || csharpType == typeof(long) || csharpType == typeof(short)) return "integer";
            if (csharpType == typeof(double) || csharpType == typeof(float) || csharpType == typeof(decimal)) return "number";
            if (csharpType == typeof(bool)) return "boolean";
            if (csharpType.IsArray) {
                Type elementType = csharpType.GetElementType();
                if (elementType != null) itemsSchema = BuildItemsSchemaForElementType(elementType, depth, visited);
                return "array";
            }
            // Every generic IEnumerable counts as an array here, so Dictionary<K,V> also maps to
            // "array". Because it has two generic arguments, it gets no items schema.
            if (csharpType.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(csharpType)) {
                // This covers List<T>, IEnumerable<T>, ICollection<T> etc.
                Type[] genericArgs = csharpType.GetGenericArguments();
                if (genericArgs.Length == 1) {
                    itemsSchema = BuildItemsSchemaForElementType(genericArgs[0], depth, visited);
                }
                return "array";
            }
            // Enum names are only attached to top-level method parameters in PushApiManifestToJs.
            // An enum object property gets just "string" with no Enum list.
            if (csharpType.IsEnum) return "string"; // Enums map to string, values in 'Enum' property of schema.

            // Any type not matched above falls through to "object", including DateTime, Guid and
            // char.
            return "object"; // Default for complex C# types if not an array-like collection or enum
        }

        /// <summary>
        /// Returns the element type for T[] and for single-argument generic enumerables, and null
        /// for anything else, such as a non-generic ArrayList.
        /// </summary>
        private static Type ExtractCollectionElementType(Type collectionType) {
            if (collectionType.IsArray) {
                return collectionType.GetElementType();
            }
            if (collectionType.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(collectionType)) {
                // This covers List<T>, IEnumerable<T>, ICollection<T> etc.
                Type[] genericArgs = collectionType.GetGenericArguments();
                if (genericArgs.Length == 1) {
                    return genericArgs[0];
                }
            }
            return null; // For non-array-like collection types or when element type can't be determined
        }

        /// <summary>
        /// Element types that are not primitive or enum get a nested object schema one level
        /// deeper. When that nested schema is null, the item falls back to a bare "object".
        /// </summary>
        private JsonSchemaProperty BuildItemsSchemaForElementType(Type elementType, int depth, HashSet<Type> visited) {
            // Build schema for array items - handle primitive and complex element types
            if (elementType == typeof(string)) {
                return new JsonSchemaProperty { Type = "string" };
            }
            if (elementType == typeof(int) || elementType == typeof(long) || elementType == typeof(short)) {
                return new JsonSchemaProperty { Type = "integer" };
            }
            if (elementType == typeof(double) || elementType == typeof(float) || elementType == typeof(decimal)) {
                return new JsonSchemaProperty { Type = "number" };
            }
            if (elementType == typeof(bool)) {
                return new JsonSchemaProperty { Type = "boolean" };
            }
            if (elementType.IsEnum) {
                return new JsonSchemaProperty {
                    Type = "string",
                    Enum = Enum.GetNames(elementType)
                };
            }

            // For complex element types, attempt to build nested schema via BuildObjectSchema when within depth/visited constraints
            JsonSchemaProperty nested = BuildObjectSchema(elementType, depth + 1, visited);
            if (nested != null) {
                return nested;
            }

            // Fallback to generic object type if nested schema cannot be built
            return new JsonSchemaProperty { Type = "object" };
        }

        /// <summary>
        /// Builds a property-by-property schema for a complex type. It returns null when the type
        /// should stay a plain "object": past the depth limit, a JToken type, a primitive, a type
        /// already on the current path, or a type with no readable public properties.
        /// </summary>
        private JsonSchemaProperty BuildObjectSchema(Type type, int depth, HashSet<Type> visited = null) {
            // Depth limit to prevent infinite recursion
            if (depth > 5) {
                return null; // Return null for overly deep nesting
            }

            // Check for special Newtonsoft.Json.Linq types that should be treated as plain "object"
            if (type == typeof(JObject) || type == typeof(JToken) || type == typeof(JArray)) {
                return null; // Don't expand these - indicate no specific structure
            }

            // Don't expand primitive types or strings
            if (type == typeof(string) || type.IsPrimitive || type == typeof(decimal)) {
                return null; // Indicate no specific structure
            }

            // Initialize visited set if first call
            if (visited == null) {
                visited = new HashSet<Type>();
            }

            // Check for circular references
            if (visited.Contains(type)) {
                return null; // Indicates circular reference detected
            }

            // Add current type to visited set
            visited = new HashSet<Type>(visited) { type };

            // Check for [RavenSchemaInclude] on properties first (takes precedence)
            PropertyInfo[] allProperties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && !p.IsSpecialName)
                .ToArray();

            PropertyInfo[] includedProperties = allProperties
                .Where(p => p.GetCustomAttribute<RavenSchemaIncludeAttribute>() != null)
                .ToArray();

            // If any property carries RavenSchemaInclude, only the marked properties are
            // described. Otherwise all readable public properties are.
            PropertyInfo[] propertiesToProcess = includedProperties.Length > 0 ? includedProperties : allProperties;

            // No properties means no specific structure
            if (propertiesToProcess.Length == 0) {
                return null;
            }

            JsonSchemaProperty objectSchema = new JsonSchemaProperty {
                Type = "object",
                Properties = new Dictionary<string, JsonSchemaProperty>(),
                Required = new List<string>()
            };

            foreach (PropertyInfo prop in propertiesToProcess) {
                // Check if property should be ignored from schema
                if (prop.GetCustomAttribute<RavenSchemaIgnoreAttribute>() != null) {
                    continue;
                }

                // Get property name from JsonProperty attribute, fallback to property name
                JsonPropertyAttribute? jsonPropAttr = prop.GetCustomAttribute<JsonPropertyAttribute>();
                string propertyName = jsonPropAttr?.PropertyName ?? prop.Name;

                // Get property type information
                Type propType = prop.PropertyType;
                Type? underlyingType = Nullable.GetUnderlyingType(propType);
                // Reference types always count as nullable here, so only non-nullable value types
                // become required by default.
                bool isNullable = underlyingType != null || !propType.IsValueType;

                // Use underlying type for nullable value types
                if (underlyingType != null) {
                    propType = underlyingType;
                }

                // Map C# type to JSON schema properties
                JsonSchemaProperty? itemsSchema = null;
                // MapCSharpTypeToJsonSchemaType may already build a nested schema for array items.
                // Plain objects are expanded separately just below.
                string jsonType = MapCSharpTypeToJsonSchemaType(propType, null, out itemsSchema, depth + 1, visited);

                JsonSchemaProperty propertySchema = new JsonSchemaProperty {
                    Type = jsonType
                };

                if (itemsSchema != null) {
                    propertySchema.Items = itemsSchema;
                }

                // For object types, recursively build nested schema
                if (jsonType == "object") {
                    JsonSchemaProperty? nestedSchema = BuildObjectSchema(propType, depth + 1, visited);
                    if (nestedSchema != null) {
                        // The nested schema replaces the plain one entirely, so an object property
                        // loses its own Items, which is always null for objects anyway.
                        propertySchema = nestedSchema;
                    }
                    // If nestedSchema is null (circular reference, depth limit, JToken types, or no properties),
                    // we keep the simple object type already set above
                }

                objectSchema.Properties[propertyName] = propertySchema;

                // Determine if property is required
                bool hasNullValueHandlingIgnore = jsonPropAttr?.NullValueHandling == NullValueHandling.Ignore;
                // A property is required if it is marked RavenSchemaRequired, or if it is a
                // non-nullable value type that is not serialized with NullValueHandling.Ignore.
                // For example, an int property is required, while an int? property or a string
                // property is not.
                bool isRequired = prop.GetCustomAttribute<RavenSchemaRequiredAttribute>() != null ||
                                 (!isNullable && !hasNullValueHandlingIgnore);

                if (isRequired) {
                    objectSchema.Required.Add(propertyName);
                }
            }

            // Remove empty required list
            if (objectSchema.Required.Count == 0) {
                // A null list is dropped from the JSON by the Ignore setting in the serializer, so
                // no empty "required" array is emitted.
                objectSchema.Required = null; // Remove empty required array
            }

            return objectSchema;
        }

        /// <summary>
        /// Sends every public method marked RavenFunction ("LlmTool") or JavaScriptCallable
        /// ("JavaScriptDirect") to window.__registerPublished. Any failure only logs to the browser
        /// console, and the page then gets no manifest.
        /// </summary>
        public void PushApiManifestToJs() {
            List<RichFunctionManifestItem> manifest = new List<RichFunctionManifestItem>();
            try {
                foreach (MethodInfo method in _api.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                                     .Where(m => m.DeclaringType != typeof(object) && !m.IsSpecialName &&
                                                (m.GetCustomAttribute<RavenFunctionAttribute>() != null ||
                                                 m.GetCustomAttribute<JavaScriptCallableAttribute>() != null))) {

                    RavenFunctionAttribute? ravenAttr = method.GetCustomAttribute<RavenFunctionAttribute>();
                    JavaScriptCallableAttribute? jsAttr = method.GetCustomAttribute<JavaScriptCallableAttribute>();

                    string description = string.Empty;
                    string functionType = string.Empty;

                    // When a method carries both attributes, RavenFunction takes precedence and
                    // the method is listed as an LlmTool.
                    if (ravenAttr != null) {
                        description = ravenAttr.Description;
                        functionType = "LlmTool";
                    } else if (jsAttr != null) {
                        description = jsAttr.Description;
                        functionType = "JavaScriptDirect";
                    } else {
                        continue; // Should not happen due to Where clause
                    }

                    string[]? excludeInModes = null;
                    // ExcludeInModes is left null when it is empty, so the key is omitted from the
                    // serialized manifest.
                    if (ravenAttr != null && ravenAttr.ExcludeInModes.Length > 0) {
                        excludeInModes = ravenAttr.ExcludeInModes;
                    }

                    RichFunctionManifestItem funcItem = new RichFunctionManifestItem {
                        Name = method.Name,
                        Description = description,
                        FunctionType = functionType,
                        Parameters = new JsonSchemaParameters(), // Initialize
                        ExcludeInModes = excludeInModes
                    };
                    funcItem.Parameters.Type = "object"; // Parameters are always an object
                                                         // Properties dictionary is already initialized in JsonSchemaParameters

                    foreach (ParameterInfo paramInfo in method.GetParameters()) {
                        RavenParamAttribute? ravenParamAttr = paramInfo.GetCustomAttribute<RavenParamAttribute>();
                        JsParamAttribute? jsParamAttr = paramInfo.GetCustomAttribute<JsParamAttribute>();

                        // For LlmTool functions, parameters must have RavenParamAttribute
                        // For JavaScriptDirect functions, parameters must have JsParamAttribute
                        if (functionType == "JavaScriptDirect" && jsParamAttr == null) {
                            // Parameters without the matching attribute are left out of the
                            // manifest, but InvokeApiMethod rejects calls to such methods, so a
                            // method like that is listed yet cannot be called.
                            continue; // Skip parameter without JsParamAttribute for JavaScriptDirect functions
                        }
                        if (functionType == "LlmTool" && ravenParamAttr == null) {
                            continue; // Skip parameter without RavenParamAttribute for LlmTool functions
                        }

                        JsonSchemaProperty? itemsSchema = null;
                        string paramJsonType = MapCSharpTypeToJsonSchemaType(paramInfo.ParameterType, ravenParamAttr, out itemsSchema);

                        string paramDescription = string.Empty;
                        if (functionType == "LlmTool") {
                            paramDescription = ravenParamAttr?.Description ?? string.Empty;
                        } else { // JavaScriptDirect
                            paramDescription = jsParamAttr?.Description ?? string.Empty;
                        }

                        JsonSchemaProperty propSchema = new JsonSchemaProperty {
                            Type = paramJsonType,
                            Description = paramDescription,
                            Items = itemsSchema
                        };

                        if (paramInfo.ParameterType.IsEnum) {
                            propSchema.Enum = Enum.GetNames(paramInfo.ParameterType);
                        }

                        if (paramInfo.Name != null) {
                            funcItem.Parameters.Properties.Add(paramInfo.Name, propSchema);

                            // Add to Required list only if for LlmTool and RavenParamAttribute.Required is true
                            if (functionType == "LlmTool" && (ravenParamAttr?.Required ?? true)) {
                                funcItem.Parameters.Required.Add(paramInfo.Name);
                            }
                        }
                    }
                    manifest.Add(funcItem);
                }

                // Set up JSON serializer settings to ignore null values and use camelCase
                JsonSerializerSettings jsonSettings = new JsonSerializerSettings {
                    Formatting = Newtonsoft.Json.Formatting.None,
                    NullValueHandling = NullValueHandling.Ignore,
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver {
                        NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy {
                            OverrideSpecifiedNames = true
                        }
                    }
                };

                string manifestJson = JsonConvert.SerializeObject(manifest, jsonSettings);
                string script = $"window.__registerPublished({manifestJson});";
                _jsExecutor.ExecuteScriptAsync(script);
            } catch (Exception) {
                _jsExecutor.ExecuteScriptAsync("console.error('C# Error: Could not register Raven API manifest from WebViewJsBridge.');");
            }
        }

        /// <summary>
        /// Handles only URIs whose scheme is "raven", compared without regard to case, and ignores
        /// everything else. Each parsed request is answered exactly once through SendResponseToJs
        /// with its own Id.
        /// </summary>
        public void InterceptAndDispatchJsCall(Uri uri) {
            if (uri.Scheme.ToLowerInvariant() != RavenUriScheme) return; // Not our call

            RpcRequest? request = null; // Initialize to null
            try {
                if (!TryParseRpcRequest(uri, out request) || request == null) { // Ensure request is not null after parsing
                    return;
                }

                InvokeApiMethod(request, out object? result, out bool wasSuccessful);
                SendResponseToJs(request.Id, wasSuccessful, result);

            } catch (Exception ex) { // Broader catch for unexpected issues during dispatch setup
                // Ensure request.Id is accessible if request was successfully parsed before this outer catch
                if (request != null) {
                    SendResponseToJs(request.Id, false, ex.Message);
                } else {
                    // Log the error to the browser console
                    _jsExecutor.ExecuteScriptAsync("console.error(" + JsonConvert.SerializeObject("C# Error from Raven Bridge: Critical error processing JS call: " + ex.Message + ".") + ");");
                }
            }
        }

        private bool TryParseRpcRequest(Uri uri, out RpcRequest? request) {
            request = null;
            string query = uri.Query;
            // The call must arrive as ?data= followed by URL-encoded RpcRequest JSON. Any other
            // query layout is rejected and no response is sent, because there is no Id to reply
            // to.
            if (string.IsNullOrEmpty(query) || !query.StartsWith("?data=")) {
                _jsExecutor.ExecuteScriptAsync("console.error('C# Error from Raven Bridge: Invalid JS call, missing data query.');");
                return false;
            }

            try {
                string jsonData = System.Net.WebUtility.UrlDecode(query.Substring("?data=".Length));
                request = JsonConvert.DeserializeObject<RpcRequest>(jsonData);
                if (request == null) {
                    _jsExecutor.ExecuteScriptAsync("console.error('C# Error from Raven Bridge: Failed to deserialize RpcRequest.');");
                    return false;
                }
                return true;
            } catch (JsonException jsonEx) {
                // The message becomes a JSON string literal, so quotes, backslashes and line breaks
                // from the request text stay inside the string.
                _jsExecutor.ExecuteScriptAsync("console.error(" + JsonConvert.SerializeObject("C# Error from Raven Bridge: JSON Deserialization error for RpcRequest: " + jsonEx.Message + ".") + ");");
                return false;
            } catch (Exception ex) {
                _jsExecutor.ExecuteScriptAsync("console.error(" + JsonConvert.SerializeObject("C# Error from Raven Bridge: Error parsing RpcRequest: " + ex.Message + ".") + ");");
                return false;
            }
        }

        /// <summary>
        /// Resolves the method by name without regard to case and converts positional JSON
        /// arguments to the parameter types. Every failure is reported as a message in result, with
        /// wasSuccessful set to false, and is not thrown to the caller.
        /// </summary>
        private void InvokeApiMethod(RpcRequest request, out object? result, out bool wasSuccessful) {
            result = null;
            wasSuccessful = false;

            // If several public overloads share the name, GetMethod throws
            // AmbiguousMatchException. The catch in InterceptAndDispatchJsCall turns that into an
            // error response.
            MethodInfo? methodInfo = _api.GetType().GetMethod(request.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (methodInfo == null) {
                result = $"Method '{request.Name}' not found (case-insensitive).";
                return;
            }

            bool isRavenFunction = methodInfo.GetCustomAttribute<RavenFunctionAttribute>() != null;
            bool isJsCallable = methodInfo.GetCustomAttribute<JavaScriptCallableAttribute>() != null;

            if (!isRavenFunction && !isJsCallable) {
                result = $"Method '{request.Name}' is not an exposed function.";
                return;
            }

            if (methodInfo.DeclaringType == typeof(object)) { // Should ideally be caught by above
                 result = $"Calling System.Object methods like '{methodInfo.Name}' is not allowed.";
                 return;
            }

            try {
                ParameterInfo[] paramInfos = methodInfo.GetParameters();
                object?[] convertedArgs = new object?[paramInfos.Length];

                // Fewer arguments than parameters is allowed, and missing trailing ones are filled
                // with defaults. More arguments than parameters is rejected.
                if (request.Args.Length <= paramInfos.Length) {
                    for (int i = 0; i < paramInfos.Length; i++) {
                        if (isRavenFunction) {
                            if (paramInfos[i].GetCustomAttribute<RavenParamAttribute>() == null) {
                                 throw new InvalidOperationException($"Parameter '{paramInfos[i].Name}' of Raven method '{request.Name}' is not decorated with RavenParamAttribute. Cannot process arguments.");
                            }
                        } else { // isJsCallable
                            if (paramInfos[i].GetCustomAttribute<JsParamAttribute>() == null) {
                                 throw new InvalidOperationException($"Parameter '{paramInfos[i].Name}' of JavaScript callable method '{request.Name}' is not decorated with JsParamAttribute. Cannot process arguments.");
                            }
                        }

                        if (i < request.Args.Length) {
                            JToken argumentToken = request.Args[i];
                            // A JSON null is treated like a missing argument, so a non-nullable
                            // int receives 0 and a string receives "" rather than null.
                            convertedArgs[i] = argumentToken.Type == JTokenType.Null ? GetDefaultForMissingArg(paramInfos[i]) : argumentToken.ToObject(paramInfos[i].ParameterType);
                        } else {
                            convertedArgs[i] = GetDefaultForMissingArg(paramInfos[i]);
                        }
                    }
                } else {
                    throw new ArgumentException($"Too many arguments for Raven method '{request.Name}'. Expected {paramInfos.Length}, got {request.Args.Length}.");
                }

                // Only RavenFunction methods that are also marked CanvasMutating run inside a
                // native undo record named after the method.
                bool supportsNativeUndo = isRavenFunction && methodInfo.GetCustomAttribute<CanvasMutatingAttribute>() != null;
                result = supportsNativeUndo
                    ? NativeUndoService.InvokeWithNativeUndo(methodInfo.Name, () => methodInfo.Invoke(_api, convertedArgs.Length == 0 ? null : convertedArgs))
                    : methodInfo.Invoke(_api, convertedArgs.Length == 0 ? null : convertedArgs);
                wasSuccessful = true;
            } catch (TargetInvocationException tie) {
                // Reflection wraps exceptions thrown by the method, so the inner message is the
                // one returned to the page.
                result = tie.InnerException?.Message ?? tie.Message;
                // wasSuccessful remains false
            } catch (Exception ex) { // Catch exceptions from conversion or other direct issues
                result = ex.Message;
                // wasSuccessful remains false
            }
        }

        /// <summary>
        /// Resolves the page's pending call by its Id. A result that cannot be serialized turns
        /// into a failure carrying the error text as a JSON string. Any other exception is
        /// swallowed, which leaves the call unresolved on the page.
        /// </summary>
        private void SendResponseToJs(int requestId, bool wasSuccessful, object? resultOrError) {
            try {
                // Convert .NET result to JSON string for JavaScript
                // Set up JSON serializer settings to match JS naming
                JsonSerializerSettings jsonSettings = new JsonSerializerSettings {
                    NullValueHandling = NullValueHandling.Ignore,
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver {
                        NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy {
                            OverrideSpecifiedNames = true
                        }
                    }
                };
                string resultAsJson = JsonConvert.SerializeObject(resultOrError, jsonSettings);

                // The bool becomes "true" or "false" because bool.ToString() gives "True" or
                // "False", which are not valid JavaScript. The result JSON is embedded directly as
                // a JavaScript literal, and a null result becomes null.
                string script = $"window.__resolveRavenBridgeCall({requestId}, {wasSuccessful.ToString().ToLowerInvariant()}, {resultAsJson});";
                _jsExecutor.ExecuteScriptAsync(script);
            } catch (JsonException jsonEx) {
                string error = JsonConvert.SerializeObject($"Failed to serialize C# response: {jsonEx.Message}");
                string script = $"window.__resolveRavenBridgeCall({requestId}, false, {error});";
                _jsExecutor.ExecuteScriptAsync(script);
            } catch (Exception) {
            }
        }

        // Helper method to format JSON for console logging with ellipsis
        private string FormatDebugJson(object? obj) {
            if (obj == null) {
                return "null";
            }

            string jsonString = JsonConvert.SerializeObject(obj);

            // If the JSON is short enough, return it as-is
            if (jsonString.Length <= 100) {
                return jsonString;
            }

            // For longer JSON, try to provide a smart preview
            string preview = "...";

            // If it's a collection/array, show the count
            if (obj is System.Collections.ICollection collection) {
                preview = $"... ({collection.Count} items)";
            } else if (obj is System.Collections.IEnumerable enumerable) {
                // For other enumerables, try to count them (but limit to avoid performance issues)
                int count = 0;
                // Counting stops once the count passes 1000, so the label shows at most 1001 for
                // larger enumerables.
                foreach (var item in enumerable) {
                    count++;
                    if (count > 1000) break; // Avoid counting huge collections
                }
                preview = $"... ({count} items)";
            } else if (jsonString.Trim().StartsWith("{") && jsonString.Trim().EndsWith("}")) {
                // For objects, show the property count
                try {
                    var jObj = JToken.Parse(jsonString) as JObject;
                    if (jObj != null) {
                        preview = $"... ({jObj.Count} properties)";
                    }
                } catch {
                    preview = $"... ({jsonString.Length} chars)";
                }
            } else {
                preview = $"... ({jsonString.Length} chars)";
            }

            // Return first 100 characters + preview
            return jsonString.Substring(0, Math.Min(100, jsonString.Length)) + preview;
        }

        // Helper to get default values for missing arguments if parameter is not nullable or required
        private static object? GetDefaultForMissingArg(ParameterInfo parameter) {
            Type paramType = parameter.ParameterType;
            if (Nullable.GetUnderlyingType(paramType) != null) {
                return null;
            }
            if (paramType == typeof(string)) {
                return string.Empty;
            }
            if (paramType.IsValueType) {
                return Activator.CreateInstance(paramType);
            }
            if (paramType.IsGenericType && paramType.GetGenericTypeDefinition() == typeof(List<>)) {
                return Activator.CreateInstance(paramType);
            }
            if (paramType.IsArray) {
                return Array.CreateInstance(paramType.GetElementType(), 0);
            }
            return null; // For other reference types if they are not explicitly handled as non-nullable
        }
    }
}
