/*
 * Takes an invoice as loose JSON, points the shared tax API client at the taxpayer's key and site,
 * and gets a token. It then builds one invoice (header, item lines and one empty payment) from the
 * JSON fields, sends it, queries its status by the uid the server returns, and returns a
 * '#'-joined summary. The calls run in a fixed order: Init, server information, token, send,
 * inquiry.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TaxCollectData.Library.Business;
using TaxCollectData.Library.Dto;
using TaxCollectData.Library.Dto.Config;
using TaxCollectData.Library.Dto.Content;
using TaxCollectData.Library.Dto.Properties;
using TaxCollectData.Library.Dto.Transfer;
using TaxCollectData.Library.Enums;
using TaxCore.Models;

namespace TaxCore.Controllers
{
    public partial class HomeController : Controller
    {
        // TaxApiService.Instance is one for all requests: each holds it from Init to its last call.
        private static readonly Lock _taxApiLock = new();

        /// <summary>
        /// The result is either an InvoiceResponseDATA with error 101 when no token is issued, or
        /// the summary string. Exceptions from a missing field or a malformed number or date are
        /// not caught here.
        /// </summary>
        public ActionResult Send([FromBody] object value)
        {
            // The scope is disposed when the method exits, including the early return on a failed
            // token, so the lock is always released.
            using var taxApiScope = _taxApiLock.EnterScope();
            // Fields are read dynamically by name, so a misspelt or missing field shows up only at
            // runtime, not at compile time.
            dynamic inv = JsonConvert.DeserializeObject(Convert.ToString(value));
            string uniqueIdentifier = inv.TaxPayerSetting.UniqueIdentifier;
            // The API base is the site address with "/req/api/" appended, so a site "S" becomes
            // "S/req/api/".
            TaxApiService.Instance.Init(uniqueIdentifier, new SignatoryConfig(inv.TaxPayerSetting.PrivateKey.ToString(), null),
                    new NormalProperties(ClientType.SELF_TSP, ""), (inv.TaxPayerSetting.SiteAddress.ToString() + "/req/api/"));
            // The returned value is not used; the call is placed between Init and RequestToken.
            TaxApiService.Instance.TaxApis.GetServerInformation();
            TokenModel taxToken = TaxApiService.Instance.TaxApis.RequestToken();
            InvoiceResponseDATA response = new InvoiceResponseDATA();

            // Without a token nothing is sent, and the caller gets error code 101.
            if (taxToken == null)
            {
                response.ErrorCode = "101";
                response.ErrorMessage = "توکن مربوطه ساخته نشد";
                return Json(response);
            }

            int maxRange = 999999999;
            Random r = new Random();
            // Next(999999999) yields 0 to 999999998, and adding 1000000000 keeps the serial at ten
            // digits, e.g. 42 becomes 1000000042.
            long randomNumber = r.Next(maxRange);
            randomNumber += 1000000000;

            //time

            DateTime date = DateTime.Parse((string)inv.InvoiceDateToADdate);
            // A parsed string without a zone has an unspecified kind, so the server's local offset
            // is applied, and the milliseconds depend on the server time zone.
            DateTimeOffset dateTimeOffset = new DateTimeOffset(date); 
            long millisecondsSinceEpoch = dateTimeOffset.ToUnixTimeMilliseconds();

            //persian date to english 
            string persianDateString = inv.InvoiceDate; // "1402/06/11"
            // A value with fewer than two slashes makes the indexing below throw.
            string[] persianDateParts = persianDateString.Split('/');

            PersianCalendar persianCalendar = new PersianCalendar();
            // This gives midnight of that Persian day in the Gregorian calendar.
            DateTime gregorianDate = persianCalendar.ToDateTime(int.Parse(persianDateParts[0]), int.Parse(persianDateParts[1]), int.Parse(persianDateParts[2]), 0, 0, 0, 0);

            dateTimeOffset = new DateTimeOffset(gregorianDate);
            // Indatim comes from the Persian InvoiceDate, while Indati2m comes from
            // InvoiceDateToADdate.
            long indatim = dateTimeOffset.ToUnixTimeMilliseconds();

            // This tax id also ends the returned summary string.
            var taxId = TaxApiService.Instance.TaxIdGenerator.GenerateTaxId(uniqueIdentifier, randomNumber, gregorianDate);

            // The decimal fields are converted to text and parsed back with the current culture.
            // Buyer national code and postal code are filled only for PersonCode "999999" or
            // "999998" and are null otherwise.
            InvoiceHeaderDto header = new InvoiceHeaderDto()
            {
                Inty = Convert.ToInt32(inv.BillType),
                Inp = inv.InvoiceTemplate,
                Inno = inv.InternalInvoiceSeriesOfTaxMemory.ToString(),

                //nullable int
                Ins = inv.SubjectOfBill,
                Indatim = indatim,
                Indati2m = millisecondsSinceEpoch,
                Taxid = taxId,

                Tins = inv.EconomicSeller.ToString(),
                Tprdis = Convert.ToDecimal(inv.TotalAmountBeforeDeductionDiscount.ToString()),
                Tdis = Convert.ToDecimal(inv.TotalDiscounts.ToString()),
                Tadis = Convert.ToDecimal(inv.TotalAmountAfterDeductionDiscount.ToString()),
                Tvam = Convert.ToDecimal(inv.TotalValueAddedTax.ToString()),
                Todam = Convert.ToDecimal(inv.TotalOtherTaxesAndFeesAndLegalFees.ToString()),
                Tbill = Convert.ToDecimal(inv.TotalBill.ToString()),
                //Nullable Int
                Setm = inv.SettlementMethod,
                Cap = Convert.ToDecimal(inv.CashPaymentAmount.ToString()),
                Insp = Convert.ToDecimal(inv.CashPaymentCredit.ToString()),
                Tvop = Convert.ToDecimal(inv.TotalValueAddedTaxShareOfPayment.ToString()),
                Tax17 = 0,
                Tob = Convert.ToInt32(inv.TypeOfBuyerPerson),
                Tinb = (inv.PersonCode == "999999" || inv.PersonCode == "999998") ? inv.NationalCode.ToString() : null,
                Bpc = (inv.PersonCode == "999999" || inv.PersonCode == "999998") ? inv.PostalCode.ToString() : null
            };
            
            // Irtaxid is set only when a reference tax id is given.
            if (inv.ReferenceTaxId.ToString() != "")
            {
                header.Irtaxid = inv.ReferenceTaxId.ToString();
            }


            List<InvoiceBodyDto> invoiceBodyList = new List<InvoiceBodyDto>();
            // One body line is built per detail entry; an empty list gives an invoice with no
            // items.
            for (int t = 0; t < inv.ListOfInvoiceDetailsFactor.Count; t++)
            {
                InvoiceBodyDto invoiceBody = new InvoiceBodyDto()
                {
                    Sstt = inv.ListOfInvoiceDetailsFactor[t].GoodsName.ToString(),
                    Sstid = inv.ListOfInvoiceDetailsFactor[t].ProductID.ToString(),
                    Mu = inv.ListOfInvoiceDetailsFactor[t].UnitCode.ToString(),
                    Am = Convert.ToDecimal(inv.ListOfInvoiceDetailsFactor[t].Qty.ToString()),
                    Fee = Convert.ToDecimal(inv.ListOfInvoiceDetailsFactor[t].SalePrice.ToString()),
                    Prdis = Convert.ToDecimal(inv.ListOfInvoiceDetailsFactor[t].AmountBeforeDiscount.ToString()),
                    Dis = Convert.ToDecimal(inv.ListOfInvoiceDetailsFactor[t].AmountOfDiscount.ToString()),
                    Adis = Convert.ToDecimal(inv.ListOfInvoiceDetailsFactor[t].AmountAfterDiscount.ToString()),
                    Vra = Convert.ToDecimal(inv.ListOfInvoiceDetailsFactor[t].Valueaddedtax.ToString()),
                    Vam = Convert.ToDecimal(inv.ListOfInvoiceDetailsFactor[t].ValueAddedTaxAmount.ToString()),
                    Tsstam = Convert.ToDecimal(inv.ListOfInvoiceDetailsFactor[t].TotalAmountOfGoods.ToString()),
                    Cop = Convert.ToDecimal(inv.ListOfInvoiceDetailsFactor[t].CashContributionPayment.ToString())
                };
                invoiceBodyList.Add(invoiceBody);                
            }

            // The single payment has every field null.
            PaymentDto payment = new PaymentDto()
            {
                Iinn = null,
                Acn = null,
                Trmn = null,
                Trn = null
            };

            List<InvoiceDto> invoices = new List<InvoiceDto>()
                {
                    new InvoiceDto()
                    {
                        Body = invoiceBodyList,
                        Header = header,
                        Payments = new List<PaymentDto>() { payment }
                    }
                };

            HttpResponse<AsyncResponseModel> sendResponse = TaxApiService.Instance.TaxApis.SendInvoices(invoices, null);

            // Only the first packet response is used; an empty result makes First throw.
            PacketResponse packetResponse = sendResponse.Body.Result.First();

            string uid = packetResponse.Uid;
            UidAndFiscalId uidAndFiscalId = new UidAndFiscalId(uid, uniqueIdentifier);
            // The inquiry runs right after sending, so the status is whatever the server reports
            // at that moment.
            List<InquiryResultModel> inquiryResults = TaxApiService.Instance.TaxApis.InquiryByUidAndFiscalId(new List<UidAndFiscalId>() { uidAndFiscalId });
                        
            // The format is Status#Uid#ReferenceNumber#Data#taxId. The send uid is used when the
            // inquiry's Uid is null, and a null Data leaves an empty segment.
            string result = inquiryResults[0].Status + "#" + (inquiryResults[0].Uid == null ? uid : inquiryResults[0].Uid) + "#" + inquiryResults[0].ReferenceNumber + "#" + inquiryResults[0].Data?.ToString() + "#" + taxId;
            // On success a plain string is returned, not an InvoiceResponseDATA as on the error
            // path.
            return Json(result);
        }
    }
}
