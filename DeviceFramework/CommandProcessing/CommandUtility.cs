using DeviceFramework.BinaryParser;
using DeviceFramework.CommonTypes;
using System.Collections.Generic;
using System.Linq;

namespace DeviceFramework.CommandProcessing
{
  public static class CommandUtility
  {
    /// <summary>
    /// Extension method for ICommand that returns the message template of the last response.
    /// </summary>
    /// <param name="command"></param>
    /// <returns></returns>
    public static MessageTemplate GetLastResponseMessageTemplate(this ICommand command)
    {
      // Throws if ResponseData is empty, because Last() has no element to return; only the newest
      // response is checked, so earlier templates are ignored.
      var resultErrPage = command.ResponseData.Last().Response as MessageTemplate;
      if (resultErrPage == null) throw new ResultException(CommandStatusType.InternalFailure, "The response type is not MessageTemplate.");

      return resultErrPage;
    }

    /// <summary>
    /// All response message templates inside a command
    /// </summary>
    /// <param name="command">Command</param>
    /// <param name="templateId"></param>
    /// <returns></returns>
    public static IEnumerable<MessageTemplate> GetResponseMessageTemplates(this ICommand command, string templateId)
    {
      // The loop is deferred: ResponseData is read when the caller enumerates, not when this
      // method is called.
      foreach (var item in command.ResponseData)
      {
        // Responses of any other type are skipped silently instead of throwing, so an empty
        // sequence means no matching template.
        var resultErrPage = item.Response as MessageTemplate;
        if (resultErrPage != null && resultErrPage.Id == templateId)
        {
          yield return resultErrPage;
        }
      }
    }

    /// <summary>
    /// This is used for unboxing a command for operations in the command pipeline.
    /// </summary>
    /// <param name="commandObject"></param>
    /// <returns></returns>
    public static ICommand UnboxCommand(this object commandObject)
    {
      // Anything that is not an ICommand, or has a null or empty ResponseData, is rejected here,
      // so later steps can call Last() safely.
      var command = commandObject as ICommand;
      //------------- caller check ------------------------------
      if (command == null || command.ResponseData == null || command.ResponseData.Count == 0)
      {
        throw new ResultException(CommandStatusType.InternalFailure,
          "Sender is not ICommand or if the response was not saved to the command.");
      }

      return command;
    }
  }
}
