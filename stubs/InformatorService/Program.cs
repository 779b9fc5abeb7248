/*
 * Stand-in for the messages web service, which lies outside this project. It serves the SOAP
 * operation Komunikaty(SN) at /Informator/DrameLix.asmx and answers with the messages for that
 * SN read, at each call, from the XML data file named first on its command line.
 * Start: dotnet run --project stubs/InformatorService -- DATAFILE --urls http://127.0.0.1:PORT
 */
using System.Data;
using System.ServiceModel;
using SoapCore;

var builder = WebApplication.CreateBuilder(args.Skip(1).ToArray());
builder.Services.AddSoapCore();
builder.Services.AddSingleton(new InformatorService(args[0]));
var app = builder.Build();
((IApplicationBuilder)app).UseSoapEndpoint<InformatorService>("/Informator/DrameLix.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer);
app.Run();

[ServiceContract(Namespace = "http://tempuri.org/")]
public class InformatorService(string dataFile)
{
    [OperationContract(Action = "http://tempuri.org/Komunikaty")]
    public DataTable Komunikaty(string SN)
    {
        DataSet ds = new DataSet();
        ds.ReadXml(dataFile);
        DataTable all = ds.Tables["Komunikat"] ?? new DataTable("Komunikat");
        DataTable table = all.Clone();
        foreach (DataRow r in all.Select())
        {
            if (Convert.ToString(r["SN"]) == SN)
            {
                table.ImportRow(r);
            }
        }
        return table;
    }
}
