/*
 * Settings for sending mail over SMTP: host, port, SSL use, credentials and sender. The defaults
 * are localhost, port 465 with SSL on, and a local sender address.
 */
using Dahomey.Json.Attributes;
using System.Text.Json.Serialization;

namespace Lorvinor.Recorder.Engine.Sinks;

public class SmtpConfiguration
{
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 465;
    public bool UseSsl { get; set; } = true;
    public string UserName { get; set; }
    public string Password { get; set; }
    public string FromAddress { get; set; } = "recorder@localhost";
}
