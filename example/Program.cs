// Example caller of cRecibeEmail_Exchange: connects, prints the inbox count, downloads the allowed attachments,
// prints the result with the log in sError, and disconnects.
// Arguments: EWS url, user, base path, allowed extensions, senders to ignore.
using System;
using RecibeEmail_Exchange;

var correo = new cRecibeEmail_Exchange();
await correo.Connect(args[1], "", args[0]);
Console.WriteLine(correo.CountEmails());
bool bDescarga = correo.DescargaEmails(args[2], args[3], args[4]);
Console.WriteLine(bDescarga + "\n" + correo.sError);
correo.Desconectar();
