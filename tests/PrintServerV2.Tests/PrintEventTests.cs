using Newtonsoft.Json;
using PrintServerV2;
using PusherClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// The printer folder, the working directory and the culture are the process's own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintServerV2.Tests
{
    /// <summary>
    /// Each test hands ClassDocs.parseData a "Print" event as the program binds it, and reads what
    /// reached the printer stand-in's files. The settings are this project's App.config.
    /// </summary>
    public class PrintEventTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder. Files
        /// left by one test can't be counted by another.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "printserver-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string previousDirectory = Environment.CurrentDirectory;

        public PrintEventTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("PRINTERS_DIR", Path.Combine(folder, "printers"));
            // WriteLog's Windows path is a file name in the working directory here.
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            // The delete is recursive, so the printers subfolder and the log files go with the
            // folder.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PrecuentaPrintsThePreBillCopiesWithTheSuggestedTip()
        {
            Print("Precuenta", SaleDocument(Sale("Mesa")));

            List<string> bills = Documents("Caja");
            Assert.Equal(2, bills.Count);
            string[] lines = Lines(bills[0]);
            Assert.Contains("Atiende: CAMILA", lines);
            Assert.Contains("2X Lomo a lo pobre con doble huevo y papas fritas $18.000", lines);
            Assert.Contains(" * Sin cebolla", lines.Select(line => line.TrimEnd()));
            // TextoExtremos pads to 42 characters: "Total:" has 6 and "$122.456" has 8, which
            // leaves 28 spaces between them.
            Assert.Contains("Total:                            $122.456", lines);
            // 10% of the subtotal 123456 is 12345.6, shown with no decimals.
            Assert.Contains("Propina sugerida:                  $12.346", lines);
            // 122456 plus the rounded tip of 12346 gives 134802, printed as $134.802 with the
            // es-CL thousands separator.
            Assert.Contains("Total Con Propina:                $134.802", lines);
            // GS V 1 is the stub's partial cut and GS V 0 its full cut, so the pre-bill must end
            // with a partial cut only.
            Assert.Contains("\u001dV\u0001", bills[0], StringComparison.Ordinal);
            Assert.DoesNotContain("\u001dV\u0000", bills[0], StringComparison.Ordinal);
        }

        [Fact]
        public void PrecuentaForADeliveryPrintsTheDeliveryBill()
        {
            Print("Precuenta", SaleDocument(Sale("Despacho")));

            List<string> bills = Documents("Caja");
            Assert.Equal(3, bills.Count);
            string[] lines = Lines(bills[0]);
            Assert.Contains("============= Datos Despacho =============", lines);
            Assert.Contains("Direccion: Av. Brasil 123, Valparaíso", lines);
            // A delivery bill carries the delivery block and no suggested tip.
            Assert.DoesNotContain(lines, line => line.StartsWith("Propina sugerida:"));
        }

        [Theory]
        [InlineData("Rapida", 1, "Cambio:")]
        [InlineData("Mesa", 2, "Cambio:")]
        [InlineData("Despacho", 3, "============= Datos Despacho =============")]
        [InlineData("Retiro", 2, "============== Datos Retiro ==============")]
        [InlineData("Rapida RI", 1, "Cambio:")]
        [InlineData("Mesa RI", 1, "Cambio:")]
        [InlineData("Despacho RI", 1, "============= Datos Despacho =============")]
        [InlineData("Retiro RI", 1, "============== Datos Retiro ==============")]
        [InlineData("Llevar", 0, null)]
        public void CuentaPrintsTheLayoutAndCopiesOfItsSaleType(string typeSale, int copies, string marker)
        {
            Print("Cuenta", SaleDocument(Sale(typeSale)));

            List<string> bills = Documents("Caja");
            Assert.Equal(copies, bills.Count);
            // For Llevar the list is empty, so Assert.All never calls StartsWith with the null
            // marker, which would otherwise throw.
            Assert.All(bills, bill => Assert.Contains(Lines(bill), line => line.StartsWith(marker)));
        }

        [Fact]
        public void OrderForAQuickSalePrintsTheStationTicketsAndTheReceipt()
        {
            Print("Order", SaleDocument(Sale("Rapida")));

            string[] kitchen = Lines(Documents("Cocina").Single());
            Assert.Contains("2X Lomo a lo pobre", kitchen);
            Assert.Contains("NOTA: Bien cocido", kitchen);
            Assert.Contains(" * Sin cebolla", kitchen);
            // The sale id 4217 appears padded with zeros to eight digits.
            Assert.Contains("00004217", kitchen);
            Assert.Contains("1X Jugo natural", Lines(Documents("Barra").Single()));
            Assert.Empty(Documents("Parrilla"));
            // The receipt shows the sale's change of 544, right-aligned on the 42-character line.
            Assert.Contains("Cambio:                               $544", Lines(Documents("Caja").Single()));
        }

        [Theory]
        [InlineData("Mesa", null, null, false)]
        [InlineData("Despacho", true, "App", true)]
        [InlineData("Retiro", true, "App", true)]
        [InlineData("Despacho", true, "Propio", false)]
        [InlineData("Despacho", false, "App", false)]
        public void OrderPrintsTheIntegratorTicketOnlyForItsOrders(string typeSale, bool? fromIntegrator, string source, bool integratorTicket)
        {
            // A null flag leaves the sale without an integrator, true uses the name read from
            // ClassDocs, and false uses a different name, "Otro".
            string integrator = fromIntegrator == null ? null : fromIntegrator.Value ? IntegratorName() : "Otro";
            Print("Order", SaleDocument(Sale(typeSale, integrator, source)));

            // An integrator order is expected to print two integrator tickets and no kitchen
            // ticket. Any other order prints its one kitchen ticket instead.
            Assert.Equal(integratorTicket ? 2 : 0, Documents("Integrador").Count);
            Assert.Equal(integratorTicket ? 0 : 1, Documents("Cocina").Count);
            Assert.Empty(Documents("Caja"));
            if (integratorTicket)
            {
                Assert.Contains("2X Lomo a lo pobre con doble huevo y papas fritas", Lines(Documents("Integrador")[0]));
            }
        }

        [Theory]
        [InlineData("Rapida", 1)]
        [InlineData("Mesa", 0)]
        public void OrderRapidaPrintsTheStationTicketsOfAQuickSale(string typeSale, int tickets)
        {
            Print("Order-Rapida", SaleDocument(Sale(typeSale)));

            Assert.Equal(tickets, Documents("Cocina").Count);
            Assert.Equal(tickets, Documents("Barra").Count);
            Assert.Empty(Documents("Caja"));
        }

        [Fact]
        public void OrderWithNoTicketsPrintsNothing()
        {
            Dictionary<string, object> document = SaleDocument(Sale("Mesa"));
            // Replacing the ticket dictionary with an empty array leaves no station to print.
            document["tickets"] = new object[0];
            Print("Order", document);

            Assert.False(Directory.Exists(Path.Combine(folder, "printers")));
        }

        [Fact]
        public void CierreCajaPrintsTheEnabledSectionsAndTheTotals()
        {
            // The same sale appears as both closed and canceled, so the expected report shows the
            // canceled section and no closed-sales section.
            var closeSale = new { id = 901, type_sale = "Mesa", created_at = "2026-12-13T13:05:00", discount = 1000, total = 15000 };
            Print("Cierre-Caja", new Dictionary<string, object>
            {
                ["company_data"] = Company,
                ["user"] = new { name = "Camila" },
                ["sales"] = new[] { closeSale },
                ["canceled_sales"] = new[] { closeSale },
                ["detailClosed"] = new { id = 77, timestamp_open = "13/12/2026 09:00", timestamp_closed = "13/12/2026 23:00", totalOpen = 50000, totalCashFlow = -5000, totalSales = 300000, totalTip = 12000, totalSystem = 345000, totalCashier = 346000, difference = 1000 },
                ["detailCashs"] = new object[0],
                ["detailPayments"] = new[] { new { name = "Efectivo", amount = 200000 } },
                ["cash_flows"] = new[] { CashFlow("Ingreso"), CashFlow("Egreso") },
            });

            string[] lines = Lines(Documents("Caja").Single());
            Assert.Contains("Usuario Cierre: CAMILA", lines);
            // The created_at value 2026-12-13T18:45:00 is expected as "13-12-2026 18:45". The
            // Egreso line shows the same positive total as negative.
            Assert.Contains("13-12-2026 18:45  Ingreso          $15.000", lines);
            Assert.Contains("13-12-2026 18:45  Egreso          -$15.000", lines);
            Assert.Contains("============ Ventas Anuladas =============", lines);
            // The row reads id 901, type Mesa, the time 13:05 taken from created_at, the discount
            // of $1.000 and the total of $15.000.
            Assert.Contains("901   Mesa     13:05  $1.000    $15.000", lines);
            Assert.DoesNotContain("============ Ventas Cerradas =============", lines);
            Assert.DoesNotContain("============= Resumen Pagos ==============", lines);
            Assert.Contains("Total Sistema:                    $345.000", lines);
            Assert.Contains("Diferencia:                         $1.000", lines);
        }

        [Fact]
        public void AperturaCajaPrintsTheOpeningReport()
        {
            Print("Apertura-Caja", new Dictionary<string, object>
            {
                ["company_data"] = Company,
                ["user"] = new { name = "Camila" },
                ["detailCashs"] = new[] { new { name = "20000", amount = 2 }, new { name = "1000", amount = 10 } },
                ["detailOpen"] = new { id = 78, totalCash = 50000, timestamp_open = "13/12/2026 09:00" },
            });

            string[] lines = Lines(Documents("Caja").Single());
            Assert.Contains("Picada Don Pepe", lines);
            Assert.Contains("Usuario Apertura: CAMILA", lines);
            // The detailCashs entry name "1000" with amount 10 prints as the count, then "X", then
            // the denomination.
            Assert.Contains("10    X 1000", lines);
            Assert.Contains("Total Apertura:                    $50.000", lines);
        }

        [Theory]
        [InlineData("Ingreso", "Ingreso                            $15.000")]
        [InlineData("Egreso", "Egreso                            -$15.000")]
        public void MovimientoCajaPrintsTheSignedAmount(string type, string amountLine)
        {
            Print("Movimiento-Caja", new Dictionary<string, object> { ["cash_flow"] = CashFlow(type) });

            string[] lines = Lines(Documents("Caja").Single());
            // A cash-flow slip is expected to start with four empty lines before any text.
            Assert.Equal(new[] { "", "", "", "" }, lines.Take(4));
            Assert.Contains("Usuario: CAMILA", lines);
            Assert.Contains(amountLine, lines);
            Assert.Contains("Cambio de caja chica", lines);
        }

        [Theory]
        [InlineData("a body that is not deflate")]
        [InlineData("a missing property")]
        public void ABrokenEventPrintsNothingAndLogsOneLine(string fault)
        {
            Dictionary<string, object> document = SaleDocument(Sale("Mesa"));
            document.Remove("company_data");
            // One case removes company_data from a valid event. The other sends a fixed base64
            // string as data.
            string eventData = fault == "a missing property" ? Event("Cuenta", document) : "{\"data\": \"bm8gZXMgZGVmbGF0ZQ==\", \"domain\": \"demo\", \"type\": \"Cuenta\"}";
            ClassDocs.parseData(new PusherEvent(eventData));

            Assert.False(Directory.Exists(Path.Combine(folder, "printers")));
            // The log is looked up in the working directory by today's date in MM-dd-yyyy form,
            // and exactly one such file must exist.
            string log = Directory.GetFiles(folder, "*Log-" + DateTime.Today.ToString("MM-dd-yyyy") + ".txt").Single();
            // The single log line is expected as a time, "Linea", a bracketed number that may be
            // negative, and a message.
            Assert.Matches(@"^\d\d:\d\d:\d\d - Linea \[-?\d+\] .+$", File.ReadAllLines(log).Single());

            // A later valid event must still print exactly one document, so a broken event doesn't
            // stop parseData from handling the next one.
            Print("Movimiento-Caja", new Dictionary<string, object> { ["cash_flow"] = CashFlow("Ingreso") });
            Assert.Single(Documents("Caja"));
        }

        private static readonly object Company = new { nickname = "Picada Don Pepe", address = "Av. Brasil 123", commune = "Valparaíso", phone = "+56 9 1234 5678" };

        private static object CashFlow(string type)
        {
            // The id is sent as a string, and the user name is in lower case although the slips
            // print it in upper case.
            return new { id = "5", type, total = 15000, reason = "Cambio de caja chica", created_at = "2026-12-13T18:45:00", user = new { name = "Camila" } };
        }

        private static object Sale(string typeSale, string integrator = null, string source = null)
        {
            // The totals agree with each other: subtotal 123456 less discount 1000 gives total
            // 122456, which equals the payments 100000 plus 22456. One option has a null price and
            // the other a price of 0, so both forms are covered.
            return new
            {
                id = 4217,
                type_sale = typeSale,
                integrator,
                source,
                created_at = "2026-12-13T12:30:00",
                items = 3,
                subtotal = 123456,
                discount = 1000,
                total = 122456,
                tip = 0,
                change = 544,
                price_delivery = 2500,
                delivery_provider = "Propio",
                user = new { name = "Camila" },
                client = new { name = "Ana", lastname = "Rojas", phone = "912345678", address = new { address = "Av. Brasil 123", state = "Valparaíso", flat = "Depto 21", note = "Timbre malo" } },
                payments = new[] { new { name = "Efectivo", amount = 100000 }, new { name = "Tarjeta", amount = 22456 } },
                details = new[]
                {
                    new { name = "Lomo a lo pobre con doble huevo y papas fritas", quantity = 2, price = 18000, discount = (int?)null, note = "Bien cocido", options = new[] { new { name = "Sin cebolla", price = (int?)null } } },
                    new { name = "Jugo natural", quantity = 1, price = 3500, discount = (int?)1000, note = (string)null, options = new[] { new { name = "Sin azúcar", price = (int?)0 } } },
                },
            };
        }

        /// <summary>
        /// A sale event's document, with tickets for two stations and one whose list is empty.
        /// </summary>
        private static Dictionary<string, object> SaleDocument(object sale)
        {
            // The empty Parrilla list must produce no Parrilla file, as the quick-sale order test
            // asserts.
            return new Dictionary<string, object>
            {
                ["sale"] = sale,
                ["company_data"] = Company,
                ["tickets"] = new Dictionary<string, object>
                {
                    ["Cocina"] = new[] { new { name = "Lomo a lo pobre", quantity = 2, note = "Bien cocido", ticketOptions = new[] { "Sin cebolla" } } },
                    ["Barra"] = new[] { new { name = "Jugo natural", quantity = 1, note = (string)null, ticketOptions = new[] { "Sin azúcar" } } },
                    ["Parrilla"] = new object[0],
                },
            };
        }

        /// <summary>
        /// The integrator whose orders get their own ticket, as ClassDocs names it.
        /// </summary>
        private static string IntegratorName()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            // The loop walks up from the test's output folder until it finds the project's
            // src/ClassDocs.cs.
            while (!File.Exists(Path.Combine(directory, "src", "ClassDocs.cs")))
            {
                directory = Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar));
            }
            string source = File.ReadAllText(Path.Combine(directory, "src", "ClassDocs.cs"));
            // The result is the first string literal compared with sale.integrator in that source.
            // When nothing matches, Groups[1].Value is an empty string.
            return Regex.Match(source, "sale\\.integrator == \"([^\"]+)\"").Groups[1].Value;
        }

        /// <summary>
        /// The event text: the document as raw-deflated JSON in base64, inside the envelope.
        /// </summary>
        private static string Event(string type, object document)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(document));
            // The deflate stream must be disposed before ToArray so that its final block is
            // written. MemoryStream.ToArray still works after the stream has been closed.
            MemoryStream compressed = new MemoryStream();
            using (DeflateStream deflate = new DeflateStream(compressed, CompressionMode.Compress))
            {
                deflate.Write(json, 0, json.Length);
            }
            return JsonConvert.SerializeObject(new { data = Convert.ToBase64String(compressed.ToArray()), domain = "demo", type });
        }

        private static void Print(string type, object document)
        {
            // The culture is set before every call so that amounts format with "." as the
            // thousands separator, as in $122.456.
            CultureInfo.CurrentCulture = new CultureInfo("es-CL");
            ClassDocs.parseData(new PusherEvent(Event(type, document)));
        }

        /// <summary>
        /// The documents sent to a printer, each starting after its ESC @.
        /// </summary>
        private List<string> Documents(string printer)
        {
            string path = Path.Combine(folder, "printers", printer + ".prn");
            if (!File.Exists(path))
            {
                return new List<string>();
            }
            // The bytes are decoded as IBM860 so that accented letters such as the í in Valparaíso
            // compare as text.
            string text = Encoding.GetEncoding("IBM860").GetString(File.ReadAllBytes(path));
            // Each job begins with the ESC @ written by the Printer constructor, so splitting on
            // it separates the appended jobs. RemoveEmptyEntries drops the empty piece before the
            // first one.
            return text.Split(new[] { "\u001b@" }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// A document's printed lines, without its alignment, bold, width and cut commands.
        /// </summary>
        private static string[] Lines(string document)
        {
            // This removes ESC a, ESC E, GS ! and GS V together with the one argument byte each
            // takes, then splits on LF. A trailing LF leaves an empty last entry.
            return Regex.Replace(document, "\u001b[aE].|\u001d[!V].", "").Split('\n');
        }
    }
}
