/*
 * Answers a status inquiry for one uid: the posted JSON supplies taxpayer settings and the uid,
 * the shared tax API service is configured from them, and the inquiry result comes back as one
 * string of fields joined by '#'.
 */
using TaxCollectData.Library.Business;
using TaxCollectData.Library.Dto.Config;
using TaxCollectData.Library.Dto.Content;
using TaxCollectData.Library.Dto.Properties;
using TaxCollectData.Library.Enums;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace TaxCore.Controllers;

public partial class HomeController : Controller
{
    #region API請求

    public ActionResult StatusInquiry([FromBody] object value)
    {
        // Init reconfigures a shared singleton, so the lock is held until the response is built to
        // keep concurrent requests from mixing settings.
        using var taxApiScope = _taxApiLock.EnterScope();
        var json = JsonConvert.DeserializeObject<dynamic>(Convert.ToString(value));
        string uniqueIdentifier = json.TaxPayerSetting.UniqueIdentifier;

        TaxApiService.Instance.Init(uniqueIdentifier,
            new SignatoryConfig(json.TaxPayerSetting.PrivateKey.ToString(), null),
            new NormalProperties(ClientType.SELF_TSP, ""),
            json.TaxPayerSetting.SiteAddress.ToString() + "/req/api/");
        // Server information and a token are requested before the inquiry is sent.
        TaxApiService.Instance.TaxApis.GetServerInformation();
        var tokenModel = TaxApiService.Instance.TaxApis.RequestToken();

        var uid = Convert.ToString(json.Uid);

        UidAndFiscalId uidAndFiscalId = new UidAndFiscalId(uid, uniqueIdentifier);
        var list = TaxApiService.Instance.TaxApis.InquiryByUidAndFiscalId(new List<UidAndFiscalId> { uidAndFiscalId });

        // Only the first entry is read, and an empty list makes this index throw.
        var result = $"{list[0].Status}#{list[0].Uid}#{list[0].ReferenceNumber}#{list[0].Data}";

        return Json(result);
    }

    #endregion
}
