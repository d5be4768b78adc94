// Stand-in for the tax administration's SDK: the data types that TaxCore's controller uses.
namespace TaxCollectData.Library.Dto
{
    public record ServerInformationModel(long ServerTime);

    public record TokenModel(string Token);

    public record InquiryResultModel(string Status, string Uid, string ReferenceNumber, string Data);
}

namespace TaxCollectData.Library.Dto.Config
{
    public record SignatoryConfig(string PrivateKey, string Certificate);
}

namespace TaxCollectData.Library.Dto.Properties
{
    public record NormalProperties(Enums.ClientType ClientType, string TspId);
}

namespace TaxCollectData.Library.Enums
{
    public enum ClientType { SELF_TSP }
}

namespace TaxCollectData.Library.Dto.Transfer
{
    public record HttpResponse<T>(T Body);

    public record AsyncResponseModel(List<PacketResponse> Result);

    public record PacketResponse(string Uid);
}

namespace TaxCollectData.Library.Dto.Content
{
    public record UidAndFiscalId(string Uid, string FiscalId);

    public class InvoiceDto
    {
        public InvoiceHeaderDto Header { get; set; }
        public List<InvoiceBodyDto> Body { get; set; }
        public List<PaymentDto> Payments { get; set; }
    }

    public class InvoiceHeaderDto
    {
        public long Indatim { get; set; }
        public long Indati2m { get; set; }
        public int Inty { get; set; }
        public string Inno { get; set; }
        public string Irtaxid { get; set; }
        public int Inp { get; set; }
        public int? Ins { get; set; }
        public string Tins { get; set; }
        public int Tob { get; set; }
        public string Tinb { get; set; }
        public string Bpc { get; set; }
        public decimal Tprdis { get; set; }
        public decimal Tdis { get; set; }
        public decimal Tadis { get; set; }
        public decimal Tvam { get; set; }
        public decimal Todam { get; set; }
        public decimal Tbill { get; set; }
        public int? Setm { get; set; }
        public decimal Cap { get; set; }
        public decimal Insp { get; set; }
        public decimal Tvop { get; set; }
        public decimal Tax17 { get; set; }
        public string Taxid { get; set; }
    }

    public class InvoiceBodyDto
    {
        public string Sstid { get; set; }
        public string Sstt { get; set; }
        public string Mu { get; set; }
        public decimal Am { get; set; }
        public decimal Fee { get; set; }
        public decimal Prdis { get; set; }
        public decimal Dis { get; set; }
        public decimal Adis { get; set; }
        public decimal Vra { get; set; }
        public decimal Vam { get; set; }
        public decimal Tsstam { get; set; }
        public decimal Cop { get; set; }
    }

    public class PaymentDto
    {
        public string Iinn { get; set; }
        public string Acn { get; set; }
        public string Trmn { get; set; }
        public string Trn { get; set; }
    }
}
