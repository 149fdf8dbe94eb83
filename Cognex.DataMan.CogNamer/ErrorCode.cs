/*
 * Result codes numbered implicitly from Success = 0, so inserting a member shifts every later
 * value.
 */
namespace Cognex.DataMan.CogNamer
{
  public enum ErrorCode
  {
    Success,
    Failed,
    Unsupported,
    InvalidUsername,
    InvalidPassword,
    NoPermissions,
    MissingInputData,
    InvalidInputData,
    CommandOnlySupportedAtBootup,
    NonExistantRecord, 
    Timeout
  }
}
