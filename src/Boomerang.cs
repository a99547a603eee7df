/*
 * A JSON client for a loyalty service. Each call goes through Send (POST) or Get, which build
 * server + "api/" + level + "/" + path, add the stored token header, log the request and reply,
 * and turn any exception into an error message with a null result. Public methods deserialize the
 * reply and treat a positive error field as failure; for v2 calls, any code other than 200 is
 * failure. They report "Error code: N" through the out parameter. UsePass and ReturnPass map a
 * card action to one or two requests per card type. Register creates a client and then a pass for
 * each template.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Net;
using System.Text;

namespace Resto.Front.Api.MiviTor
{
  public static class Boomerang
  {
    /// <summary>
    /// The error out parameter is null on success, and callers test it rather than the result. An
    /// empty server falls back to the configured server setting, so v1 calls need no server
    /// argument.
    /// </summary>
    static string Send(string path, object request, out string error, string api_level = "v1", string server = null)
    {
      try
      {
        using WebClient client = new WebClient();
        // Anonymous request objects serialize with their property names as JSON keys, e.g. new {
        // serialNumber = card } becomes {"serialNumber":"..."}.
        string post_data = JsonConvert.SerializeObject(request);
        if (string.IsNullOrEmpty(server))
        {
          server = Properties.Settings.Default.server;
        }

        PluginContext.Log.Info(server + "api/" + api_level + "/" + path);
        PluginContext.Log.Info(post_data);

        client.Encoding = Encoding.UTF8;
        client.Headers.Add("Content-Type:application/json");
        client.Headers.Add("x-access-token", Properties.Settings.Default.token);

        // UploadString sends a POST. A non-success HTTP status throws a WebException, which ends
        // in the catch below like any other failure.
        string result = client.UploadString(server + "api/" + api_level + "/" + path, post_data);

        PluginContext.Log.Info(result);

        error = null;

        return result;
      }
      catch (Exception e)
      {
        // The full exception goes to the log, and only its message goes back to the caller.
        PluginContext.Log.Error(e.ToString());
        error = e.Message;
        return null;
      }
    }
    /// <summary>
    /// Uses the same URL, header and error convention as Send, but issues a GET through
    /// DownloadString with no body.
    /// </summary>
    static string Get(string path, out string error, string api_level = "v1", string server = null)
    {
      try
      {
        using WebClient client = new WebClient();
         
        if (string.IsNullOrEmpty(server))
        {
          server = Properties.Settings.Default.server;
        }
        
        PluginContext.Log.Info(server + "api/" + api_level + "/" + path);

        client.Encoding = Encoding.UTF8;
        client.Headers.Add("Content-Type:application/json");
        client.Headers.Add("x-access-token", Properties.Settings.Default.token);
              
        string result = client.DownloadString(server + "api/" + api_level + "/" + path);

        PluginContext.Log.Info(result);

        error = null;

        return result;
      }
      catch (Exception e)
      {
        PluginContext.Log.Error(e.ToString());
        error = e.Message;
        return null;
      }
    }
    /// <summary>
    /// Posts an empty object. The templates in the reply are what Setup offers in its chooser.
    /// </summary>
    public static List<Template> GetTemplates(out string error)
    {
      var result = Send("getTemplates", new { }, out error);

      if (!string.IsNullOrEmpty(error))
      {
        return null;
      }

      var result_data = JsonConvert.DeserializeObject<TemplateResult>(result);

      // A positive error field means the service rejected the call even though the HTTP exchange
      // succeeded.
      if (result_data.error > 0)
      {
        error = "Error code: " + result_data.error;
        return null;
      }

      return result_data.templates;
    }

    /// <summary>
    /// Unlike the other lookups, this one wraps deserialization in its own try, so a malformed
    /// reply becomes an error message instead of an exception.
    /// </summary>
    public static CardInfo GetCardInfo(string card, out string error)
    {
      try
      {
        var result = Send("getPassInfo", new { serialNumber = card }, out error);

        if (!string.IsNullOrEmpty(error))
        {
          return null;
        }

        var result_data = JsonConvert.DeserializeObject<CardInfo>(result);

        if (result_data.error > 0)
        {
          error = "Error code: " + result_data.error;
          return null;
        }

        return result_data;
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.Message);
        error = ex.Message;
        return null;
      }

    }

    /// <summary>
    /// Looks up passes by phone number, with the same error convention as GetTemplates.
    /// </summary>
    public static CardsList GetCards(string phone, out string error)
    {
      var result = Send("getClientPassesByPhone", new { phoneNumber = phone }, out error);

      if (!string.IsNullOrEmpty(error))
      {
        return null;
      }

      var result_data = JsonConvert.DeserializeObject<CardsList>(result);

      if (result_data.error > 0)
      {
        error = "Error code: " + result_data.error;
        return null;
      }

      return result_data;
    }

    /// <summary>
    /// Only the last request's reply reaches the checks after the switch, and an earlier reply is
    /// checked by Failed. Example: a cashback action with withdraw set and earn 500 sends
    /// spendPoints with spend_count, then increaseTotalSpentSum with value 500.
    /// </summary>
    public static void UsePass(CardActions action, out string error)
    {
      string method = "usePass";
      error = null;
      string result = null;

      switch (action.type)
      {
        case CardType.Shtamps:
          if (action.withdraw)
          {
            method = "useReward";
            // For stamp cards, spend_count is sent as the count for useReward.
            result = Send(method, new { serialNumber = action.serial, count = action.spend_count }, out error);
            // A failed redemption sends no credit, so its error reaches the checks below.
            if (Failed(result, error)) break;
          }

          // Credit is sent only for a positive earn. A withdraw alone leaves result holding the
          // redemption reply.
          if (action.earn > 0)
          {
            method = "usePass";
            result = Send(method, new { serialNumber = action.serial, sum = action.earn }, out error);
          }

          break;
        case CardType.Cashback:
          if (action.withdraw)
          {
            result = Send(method, new { serialNumber = action.serial, action = "spendPoints", value = action.spend_count }, out error);
            // A failed redemption sends no credit, so its error reaches the checks below.
            if (Failed(result, error)) break;
          }

          if (action.earn > 0)
          {
            result = Send(method, new { serialNumber = action.serial, action = "increaseTotalSpentSum", value = action.earn }, out error);
          }

          break;
        // Discount cards are credited even when earn is zero, and withdraw is not looked at.
        case CardType.Discount:
          result = Send(method, new { serialNumber = action.serial, action = "increaseTotalSpentSum", value = action.earn }, out error);
          break;
        // Nothing is sent for other types, so result stays null and the method returns with error
        // null.
        default:
          break;
      }

      if (!string.IsNullOrEmpty(error))
      {
        return;
      }

      // When no request was sent, e.g. a stamp card with no withdraw and earn 0, result is null
      // and the call counts as success.
      if (string.IsNullOrEmpty(result))
      {
        return;
      }

      var result_data = JsonConvert.DeserializeObject<BaseResult>(result);

      // The ?. covers a reply that deserializes to null, such as the JSON literal null.
      if (result_data?.error > 0)
      {
        error = "Error code: " + result_data.error;
        return;
      }
    }

    /// <summary>
    /// True when a step failed, in the call or in the service's answer, so the step after it is not sent.
    /// </summary>
    static bool Failed(string result, string error) => !string.IsNullOrEmpty(error) || JsonConvert.DeserializeObject<BaseResult>(result)?.error > 0;

    /// <summary>
    /// Reverses a UsePass action: the credit of earn, and for cashback the spent points too.
    /// </summary>
    public static void ReturnPass(CardActions action, out string error)
    {
      string method = "usePass";
      error = null;
      string result = null;
      switch (action.type)
      {
        case CardType.Shtamps:
          // Redeemed rewards are not given back here, only the stamps of earn.
          if (action.earn > 0)
          {
            // Sends the same usePass call as the stamp credit, with status "take" added.
            result = Send(method, new { serialNumber = action.serial, sum = action.earn, status = "take" }, out error);
          }

          break;
        case CardType.Cashback:
          if (action.withdraw)
          {
            // accruePoints with spend_count is the counterpart of the spendPoints request UsePass
            // sends.
            result = Send(method, new { serialNumber = action.serial, action = "accruePoints", value = action.spend_count }, out error);
            // When the points do not come back, the credit is not reduced either.
            if (Failed(result, error)) break;
          }

          if (action.earn > 0)
          {
            result = Send(method, new { serialNumber = action.serial, action = "reduceTotalSpentSum", value = action.earn }, out error);
          }
          break;
        case CardType.Discount:
          // As in UsePass, a discount card gets the request even when earn is zero.
          result = Send(method, new { serialNumber = action.serial, action = "reduceTotalSpentSum", value = action.earn }, out error);
          break;
        default:
          break;
      }

      // Uses the same result handling as the end of UsePass: a call error wins, a missing reply
      // counts as success, and a positive error field becomes "Error code: N".
      if (!string.IsNullOrEmpty(error))
      {
        return;
      }

      if (string.IsNullOrEmpty(result))
      {
        return;
      }

      var result_data = JsonConvert.DeserializeObject<BaseResult>(result);

      if (result_data?.error > 0)
      {
        error = "Error code: " + result_data.error;
        return;
      }
    }

    /// <summary>
    /// Calls the v2 API on its own server setting. Success here is code 200 in the body rather than
    /// a zero error field.
    /// </summary>
    internal static ResponseV2 GetCardFullInfo(string card, out string error)
    {
      // The card is appended to the path as is, e.g. card 123 gives server_v2 +
      // "api/v2/cards/123".
      string res = Get("cards/" + card, out error, "v2", Properties.Settings.Default.server_v2);

      if (!string.IsNullOrEmpty(error))
      {
        return null;
      }

      ResponseV2 result_data = JsonConvert.DeserializeObject<ResponseV2>(res);

      if (result_data.code != 200)
      {
        error = "Error code: " + result_data.code;
        return null;
      }
      return result_data;
    }

    /// <summary>
    /// For each template id in client.templates, creates a client record and then a pass for the
    /// userID it returns. The method stops at the first failure, and earlier templates are not
    /// undone here. With an empty list, nothing is sent and error stays null.
    /// </summary>
    internal static void Register(Client client, out string error)
    {
      error = null;
      
      foreach (int template in client.templates)
      {
        var res = Send("createClient", new
        {
          surname = client.Surname,
          name = client.Name,
          phone = client.Phone,
          birthday = FormatBirthday(client.Birthday),
          template = template
        }, out error);

        if (!string.IsNullOrEmpty(error))
        {
          return;
        }

        // The userID from the createClient reply ties the createPass request to the new client.
        var result_data = JsonConvert.DeserializeObject<CreateResponse>(res);

        if(result_data?.error > 0)
        {
          error = "Error code: " + result_data.error;
          return;
        }
        
        res = Send("createPass", new
        {
          userID = result_data.userID,
          templateID = template
        }, out error);

        if (!string.IsNullOrEmpty(error))
        {
          return;
        }

        var pass_data = JsonConvert.DeserializeObject<BaseResult>(res);

        if (pass_data?.error > 0)
        {
          error = "Error code: " + pass_data.error;
          return;
        }
      }
    }

    /// <summary>
    /// Converts dd.MM.yyyy to yyyy-MM-dd, e.g. 05.03.1990 gives 1990-03-05. Empty or unparsable
    /// input gives null, and that null is sent as the birthday.
    /// </summary>
    private static string FormatBirthday(string birthday)
    {
      try
      {
        if (string.IsNullOrEmpty(birthday))
        {
          return null;
        }
        
        DateTime parsedDate = DateTime.ParseExact(birthday, "dd.MM.yyyy", CultureInfo.InvariantCulture);
        return parsedDate.ToString("yyyy-MM-dd");
      }
      catch (Exception e)
      {
        PluginContext.Log.Error(e.ToString());
        return null;
      }
    }
  }
}
