/*
 * Declares one callback that returns an optional string from a table id, two strings and an
 * optional database transaction.
 */
using System.Data;

namespace ZalleVia.Interfaces;

public interface ISRFunction
{
  string? SRFunction(int aTableId, string aStr, string aKeyword, IDbTransaction? t);
}
