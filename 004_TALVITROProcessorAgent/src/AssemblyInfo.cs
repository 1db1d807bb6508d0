// log4net reads its appenders from the exe's config file.
[assembly: log4net.Config.XmlConfigurator]
