/*
 * Entry kinds for BusinessException; System is its only value.
 */
namespace GarsaNex.Util;

public enum ExceptionInfoType
{
    System
}
