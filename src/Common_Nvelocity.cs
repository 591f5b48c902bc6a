/*
 * Renders a named NVelocity template from the site's ~/Templates folder to a string, exposing the
 * given object to the template as $data. A fresh engine is created and initialized on every call,
 * so nothing is shared between renders.
 */
using System;
using System.IO;
using NVelocity.App; 
using NVelocity;
using System.Web.Hosting;

namespace ProductWeb
{
    public class Common_Nvelocity
    {
        public static string RenderHTML(string TemplateName, Object Data)
        {
            VelocityEngine velocity = new VelocityEngine();

            Commons.Collections.ExtendedProperties props = new Commons.Collections.ExtendedProperties();
            props.AddProperty("resource.loader", "file");
            // Template names such as Admin/ProductEdit.html are resolved relative to this mapped
            // folder.
            props.AddProperty("file.resource.loader.path", HostingEnvironment.MapPath("~/Templates"));
            velocity.Init(props);
            
            //create context
            VelocityContext context = new VelocityContext();

            context.Put("data", Data);

            
            // get template
            Template template = velocity.GetTemplate(TemplateName);
            // render to string
            System.IO.StringWriter sw = new StringWriter();
            template.Merge(context, sw);
            return sw.GetStringBuilder().ToString();
          
        }
        
    }
}
