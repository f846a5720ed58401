/*
 * Finds the action methods on an equipment object by reflection and turns each one into an
 * EquipmentAction with a compiled handler. Scan collects candidate methods and keeps those marked
 * with ActionAttribute, dropping duplicate keys. ValidateMethod checks each signature and returns
 * the business argument type, and CreateHandler builds an expression-tree delegate for it. The
 * delegate is wrapped in a guard that rejects cancelled calls or mismatched arguments before the
 * method runs. The instance is embedded as a constant, so each handler stays bound to the object
 * that was scanned.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using BRAVANIA.Equipment.Actions;
using BRAVANIA.Equipment.Capabilities;

namespace BRAVANIA.Flow.Actions;

internal static class ActionInterfaceScanner
{
    public static IReadOnlyList<EquipmentAction> Scan(
        object instance,
        string owner,
        Type? actionContract = null)
    {
        var type = instance.GetType();
        // With an explicit contract, only that contract's methods are scanned. Otherwise the
        // type's interfaces are scanned first, then the public instance methods declared on the
        // type itself, excluding inherited ones.
        var interfaces = actionContract is null ? type.GetInterfaces() : [actionContract];
        var candidates = interfaces
            .SelectMany(contract => contract.GetMethods())
            .Concat(actionContract is null
                ? type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                : [])
            .ToArray();
        var actions = new List<EquipmentAction>();
        var methodKeys = new HashSet<EquipmentActionKey>();

        foreach (var method in candidates)
        {
            if (method.GetCustomAttribute<ActionAttribute>() is not { } attribute)
                continue;

            var key = new EquipmentActionKey(ToActionKey(method.Name));
            // The first method that maps to a key wins, and later ones are skipped silently. For
            // example, an interface method StartAsync shadows a class method Start, since both
            // give the key "Start".
            if (!methodKeys.Add(key))
                continue;
            // A bad signature throws here and aborts the whole scan, not just this method.
            var argsType = ValidateMethod(method);
            actions.Add(new EquipmentAction(key, attribute.DisplayName, CreateHandler(instance, owner, method, argsType))
            {
                ArgsType = argsType
            });
        }

        return actions;
    }

    /// <summary>
    /// "StartAsync" becomes "Start". The length check keeps a method named exactly "Async" from
    /// turning into an empty key.
    /// </summary>
    internal static string ToActionKey(string methodName)
        => methodName.EndsWith("Async", StringComparison.Ordinal) && methodName.Length > "Async".Length
            ? methodName[..^"Async".Length]
            : methodName;

    private static Type? ValidateMethod(MethodInfo method)
    {
        var returnsTask = method.ReturnType == typeof(Task<EqpCommandResult>)
                          || method.ReturnType == typeof(ValueTask<EqpCommandResult>);
        if (!returnsTask && method.ReturnType != typeof(EqpCommandResult))
            throw new InvalidOperationException(
                $"动作 {method.DeclaringType?.Name}.{method.Name} 必须返回 EqpCommandResult 或其 Task/ValueTask。");

        var parameters = method.GetParameters();
        var hasCancellation = parameters.Length > 0
                             && parameters[^1].ParameterType == typeof(CancellationToken);
        var businessCount = parameters.Length - (hasCancellation ? 1 : 0);
        // A synchronous method may end with an optional CancellationToken, but a Task or ValueTask
        // method must end with one. At most one business parameter is allowed, and it cannot
        // itself be a token. For example, Task<EqpCommandResult> Run(Args a) fails because it has
        // no token.
        if (businessCount > 1 || (returnsTask && !hasCancellation) ||
            (businessCount == 1 && parameters[0].ParameterType == typeof(CancellationToken)))
            throw new InvalidOperationException(
                $"动作 {method.DeclaringType?.Name}.{method.Name} 仅支持一个业务参数对象；异步动作的末尾参数必须为 CancellationToken。");
        if (businessCount == 0)
            return null;

        var argsType = parameters[0].ParameterType;
        if (!argsType.IsClass || argsType == typeof(string))
            throw new InvalidOperationException($"动作 {method.Name} 的业务参数必须是 class/record。");
        // Each public instance property, with any Nullable wrapper removed, must be a primitive,
        // enum, string, decimal, Guid or DateTime.
        foreach (var property in argsType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (!propertyType.IsPrimitive && !propertyType.IsEnum && propertyType != typeof(string)
                && propertyType != typeof(decimal) && propertyType != typeof(Guid) && propertyType != typeof(DateTime))
                throw new InvalidOperationException($"动作 {method.Name} 的参数属性 {property.Name} 不支持类型 {propertyType.Name}。");
        }

        return argsType;
    }

    private static EquipmentActionHandler CreateHandler(
        object instance,
        string owner,
        MethodInfo method,
        Type? argsType)
    {
        var arguments = Expression.Parameter(typeof(object), "arguments");
        var cancellation = Expression.Parameter(typeof(CancellationToken), "cancellationToken");
        // Token parameters receive the handler's token, and any other parameter receives the
        // object argument cast to its declared type.
        var call = Expression.Call(
            Expression.Constant(instance),
            method,
            method.GetParameters()
                .Select(parameter => parameter.ParameterType == typeof(CancellationToken)
                    ? (Expression)cancellation
                    : Expression.Convert(arguments, parameter.ParameterType))
                .ToArray());
        Expression result = call;
        // Both Task and plain results are wrapped into ValueTask<EqpCommandResult>, so every
        // handler shares one return type. A ValueTask return passes through unchanged.
        if (method.ReturnType == typeof(Task<EqpCommandResult>))
            result = Expression.New(
                typeof(ValueTask<EqpCommandResult>)
                    .GetConstructor([typeof(Task<EqpCommandResult>)])!,
                call);
        else if (method.ReturnType == typeof(EqpCommandResult))
            result = Expression.New(
                typeof(ValueTask<EqpCommandResult>)
                    .GetConstructor([typeof(EqpCommandResult)])!,
                call);
        var invoke = Expression.Lambda<EquipmentActionHandler>(result, arguments, cancellation).Compile();

        // Cancellation is checked first, then the arguments. None of these checks throws; each one
        // returns a Cancelled or Rejected result instead.
        return (value, ct) =>
        {
            if (ct.IsCancellationRequested)
                return ValueTask.FromResult(EqpCommandResult.Cancelled(owner, "操作已取消"));
            if (argsType is not null
                && (value is null || !argsType.IsInstanceOfType(value)))
                return ValueTask.FromResult(EqpCommandResult.Rejected(
                    owner, "ActionArgumentsInvalid", $"动作 {method.Name} 需要 {argsType.Name} 参数，未执行。"));
            if (argsType is null && value is not null)
                return ValueTask.FromResult(EqpCommandResult.Rejected(
                    owner, "ActionArgumentsInvalid", $"动作 {method.Name} 不接受业务参数，未执行。"));
            // When argsType is null, value is null here, but the compiled call never reads it.
            return invoke(value!, ct);
        };
    }
}
