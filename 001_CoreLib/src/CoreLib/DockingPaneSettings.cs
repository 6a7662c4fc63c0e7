using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CoreLib
{
   /// <summary>
   /// Groups the request's named parts; each Store becomes one file attachment in the multipart
   /// body.
   /// </summary>
   public class DockingPaneSettings
   {
      /// <summary>
      /// One attachment: raw bytes sent as-is, with the form field name and the file name the
      /// server sees.
      /// </summary>
      public class Store
      {
         private byte[] content;
         private string name;
         private string fileName;

         public Store(byte[] content, string name, string fileName)
         {
            Content = content;
            Name = name;
            FileName = fileName;
         }

         public byte[] Content
         {
            get { return content; }
            private set { content = value; }
         }

         public string Name
         {
            get { return name; }
            private set { name = value; }
         }
         public string FileName
         {
            get { return fileName; }
            private set { fileName = value; }
         }
      }

      /// <summary>
      /// Posts a support report as multipart form data and returns the response body text; a
      /// non-success status becomes an HttpRequestException carrying the status code and reason
      /// phrase.
      /// </summary>
      public static async Task<string> HideDevice(DomainResolver info, string packageType, string packageName, string receipt, string reply, string link, string[] log, Store[] stores, CancellationToken token)
      {
         // Null log or stores are treated as empty so the joins and the loop below never see null.
         if (log == null)
            log = new string[] { };

         if (stores == null)
            stores = new Store[] { };

         using (var client = new HttpClient())
         {
            using (var content = new MultipartFormDataContent())
            {
               content.Add(new StringContent(String.Format(StreamEventArgs.HideDevice(110997), packageName, receipt), Encoding.UTF8, StreamEventArgs.HideDevice(75369)), StreamEventArgs.HideDevice(111016));
               content.Add(new StringContent(reply, Encoding.UTF8, StreamEventArgs.HideDevice(75369)), StreamEventArgs.HideDevice(111033));
               content.Add(new StringContent(info.Platform, Encoding.UTF8, StreamEventArgs.HideDevice(75369)), StreamEventArgs.HideDevice(43));
               content.Add(new StringContent(info.ToString(), Encoding.UTF8, StreamEventArgs.HideDevice(75369)), StreamEventArgs.HideDevice(76665));
               // Log lines are joined into one text part together with the package type and link,
               // so a single field carries the whole report text.
               content.Add(new StringContent(String.Join(StreamEventArgs.HideDevice(46068), new string[] { StreamEventArgs.HideDevice(111048) + packageType, String.Join(StreamEventArgs.HideDevice(311), log), StreamEventArgs.HideDevice(111071) + link }), Encoding.UTF8, StreamEventArgs.HideDevice(75369)), StreamEventArgs.HideDevice(111102));
               // Attachments are appended after the text parts, in array order.
               foreach (var store in stores)
               {
                  content.Add(new ByteArrayContent(store.Content), store.Name, store.FileName);
               }

               // Set after every part is added; the multipart content type header exists from
               // construction, so this only adjusts its charset.
               content.Headers.ContentType.CharSet = StreamEventArgs.HideDevice(111111);

               var request = new HttpRequestMessage(HttpMethod.Post, StreamEventArgs.HideDevice(111122))
               {
                  Content = content
               };

               request.Headers.Add(StreamEventArgs.HideDevice(111199), StreamEventArgs.HideDevice(111226) + Convert.ToBase64String(Encoding.ASCII.GetBytes(StreamEventArgs.HideDevice(111239))));
               request.Headers.Add(StreamEventArgs.HideDevice(111288), info.Platform + StreamEventArgs.HideDevice(1708) + info.ToString());

               // The token cancels the send; reading the body below is not given the token.
               using (var response = await client.SendAsync(request, token))
               {
                  // The body is read before the status check so an error response is still fully
                  // consumed.
                  var responseContent = await response.Content.ReadAsStringAsync();

                  if (!response.IsSuccessStatusCode)
                     throw new HttpRequestException(StreamEventArgs.HideDevice(111309) + response.StatusCode + StreamEventArgs.HideDevice(182) + response.ReasonPhrase);

                  return responseContent;
               }
            }
         }
      }
   }
}
