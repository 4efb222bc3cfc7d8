/*
 * Declares a two-way mapping between integer ids and string names, with fallback values.
 */
namespace ZalleVia;

public interface ILookup
{
  string Get(int id);
  int Get(string name) ;
  
  int FallbackId { get; }
  string FallbackName { get; }
}
