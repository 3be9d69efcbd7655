/*
 * Builds its message from a list of entries instead of a base message. Add appends a type, text,
 * data and method, and returns the same instance for chaining. Get(Exception) reuses an existing
 * BusinessException so outer layers add to one list. Get(message, data, method) starts a fresh one
 * holding a single System entry and no inner exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarsaNex.Util;

/// <summary>
///     业务异常：每一层调用 Add 记录一条信息，原始异常保留为 InnerException
/// </summary>
public class BusinessException : Exception
{
    private readonly List<(ExceptionInfoType Type, string Message, object Data, string Method)> infos = new();

    private BusinessException(Exception innerException) : base(null, innerException)
    {
    }

    /// <summary>
    /// Gives one line per entry with the data as JSON, and an empty string until Add has run.
    /// </summary>
    public override string Message =>
        string.Join(Environment.NewLine, infos.Select(x => $"[{x.Type}] {x.Method}: {x.Message} {JsonHelper.Serialize(x.Data, null)}"));

    /// <summary>
    ///     包装原始异常；已是 BusinessException 时原样返回，以便外层继续 Add
    /// </summary>
    public static BusinessException Get(Exception ex)
    {
        return ex as BusinessException ?? new BusinessException(ex);
    }

    public static BusinessException Get(string message, object data, string method)
    {
        return new BusinessException(null).Add(ExceptionInfoType.System, message, data, method);
    }

    public BusinessException Add(ExceptionInfoType type, string message, object data, string method)
    {
        infos.Add((type, message, data, method));
        return this;
    }
}
