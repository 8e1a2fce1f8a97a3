using System;
using System.Net;

// Загрузка по сети с ограничением ожидания: без него загрузка при слабом
// соединении могла бы зависнуть навсегда.
public class Web : WebClient
{
    public int TimeoutMs = 15000;

    protected override WebRequest GetWebRequest(Uri address)
    {
        WebRequest w = base.GetWebRequest(address);
        if (w != null)
        {
            // Timeout bounds the wait for the response, and ReadWriteTimeout bounds each read of
            // the body, so a stalled transfer also ends.
            w.Timeout = this.TimeoutMs;
        }
        var h = w as HttpWebRequest;
        if (h != null)
        {
            h.ReadWriteTimeout = this.TimeoutMs;
        }
        return w;
    }
}
