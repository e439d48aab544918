using System.Runtime.InteropServices;
using TrafInsp;

namespace TIPlugin
{
	/// <summary>Базовый класс плагина-фильтра прокси-сервера
	/// </summary>
	public abstract class ProxyFilterPlugin : TIServicePlugin, ITIProxyFilterPlugin
	{
		
		/// <summary>Выдает версию интерфейса фильтра прокси-сервера.
		/// </summary>
		public TrafInsp.TProxyPlugin_Ver GetVer()
		{
			return TrafInsp.TProxyPlugin_Ver.ProxyPluginVerID;
		}


		/// <summary>Вызов, помогающий фильтрам настроиться на нужные фазы обработки
		/// </summary>
		/// <param Name="RequestAll">Запрос обработки GET-запроса целиком</param>
		/// <param Name="RequestUser">Запрос обработки GET-запроса до HOST-ключа включительно</param>
		/// <param Name="Response">Запрос обработки ответа сервера</param>
		/// <param Name="ResponseData">Запрос обработки данных ответа сервера</param>
		/// <param Name="ResponseCache">Запрос обработки данных ответа сервера для записи в кеш</param>
		/// <param Name="ClearHandler">Запрос обработки выгрузки кешей</param>
		public virtual void SupportHandler(ref bool RequestAll, ref bool RequestUser, 
			ref bool Response, ref bool ResponseData, ref bool ResponseCache, ref bool ClearHandler)
		{
		}


		/// <summary>Проверка данных сессии прокси-сервера.
		/// </summary>
		/// <param name="ProxySess">Параметры, объект сессии</param>
		/// <param name="HandlerType">Тип обработчика</param>
		/// <param name="DataRequest">На выходе - запрос доступа к данным.</param>
		/// <param name="ClearRequest">На выходе - перезапуск анализа к исходному обработчику</param>
		/// <param name="BlockMessage">На выходе - текст сообщения о блокировке запроса</param>
		public virtual void CheckContent(object ProxySess, string ContType, 
			TrafInsp.TProxyFilterHandlerType HandlerType, ref bool DataRequest, 
			ref bool ClearRequest, ref string BlockMessage)
		{
			// The session object is cast but never released here; only the objects fetched from it
			// are. A session without IProxySess throws InvalidCastException.
			TrafInsp.IProxySess proxySess = (TrafInsp.IProxySess)ProxySess;

			// They start as null so the finally block releases only the objects this call actually
			// fetched.
			TrafInsp.HTTPRequest request = null;
			TrafInsp.HTTPResponse response = null;
			TrafInsp.IPluginDataBuffer messageBody = null;

			try
			{

				// Unknown handler types do nothing. DataRequest reaches only the request and
				// response-header handlers, while the data and cache handlers can set only
				// ClearRequest.
				switch (HandlerType)
				{
					case TrafInsp.TProxyFilterHandlerType.TProxyFilterHandlerType_RequestAll:
						request = proxySess.HTTPRequest;

						RequestAllHandler(proxySess, request, ref DataRequest, ref ClearRequest);
						break;
					case TrafInsp.TProxyFilterHandlerType.TProxyFilterHandlerType_RequestUser:
						request = proxySess.HTTPRequest;

						RequestUserHandler(proxySess, request, ref DataRequest, ref ClearRequest);
						break;
					case TrafInsp.TProxyFilterHandlerType.TProxyFilterHandlerType_Response:
						response = proxySess.HTTPResponse;
						request = proxySess.HTTPRequest;

						ResponseHeaderHandler(proxySess, request, response, 
							ref DataRequest, ref ClearRequest);
						break;
					case TrafInsp.TProxyFilterHandlerType.TProxyFilterHandlerType_ResponseData:
						response = proxySess.HTTPResponse;
						// The data handler runs only for status 200. For any other status, e.g.
						// 304 or 404, it is skipped, but the fetched response is still released.
						if (response.StatusCode == 200)
						{
							messageBody = response.Body;
							request = proxySess.HTTPRequest;

							ResponseDataHandler(proxySess, request, response, messageBody,
								ref ClearRequest);
						}

						break;
					case TrafInsp.TProxyFilterHandlerType.TProxyFilterHandlerType_CacheData:
						// Unlike the data phase, the cache phase does not check the status code.
						response = proxySess.HTTPResponse;
						messageBody = response.Body;
						request = proxySess.HTTPRequest;

						ResponseCacheHandler(proxySess, request, response, messageBody,
							ref ClearRequest);
						break;
					case TrafInsp.TProxyFilterHandlerType.TProxyFilterHandlerType_Clear:
						ClearHandler(proxySess);
						break;
				}
			}
			finally
			{
				// Runs even when a handler throws, and the exception still propagates. Handlers
				// must not keep request, response or body after returning, because their wrappers
				// are released here and may no longer be usable.
				if (messageBody != null)
				{
					Marshal.ReleaseComObject(messageBody);
					messageBody = null;
				}
				if (response != null)
				{
					Marshal.ReleaseComObject(response);
					response = null;
				}
				if (request != null)
				{
					Marshal.ReleaseComObject(request);
					request = null;
				}
			}
		}


		/// <summary>Блокирование контента, констатирование этого факта. Сюда приходим перед выдачей блокирующей
		/// страницы.
		/// </summary>
		/// <param name="ProxySess">Параметры, объект сессии</param>
		/// <param name="FilterName">Имя фильтра, заблокировавшего контент</param>
		public virtual void ContentIsBlocked(object ProxySess, string FilterName)
		{
		}

		#region Обработчики состояний различных событий 
		/// <summary>Обработчик события получения всех GET/POST-запросов.
		/// </summary>
		protected virtual void RequestAllHandler(TrafInsp.IProxySess proxySess, TrafInsp.HTTPRequest request, 
			ref bool DataRequest, ref bool ClearRequest)
		{
		}

		/// <summary>Обработчик события получения данных GET/POST-запроса вплоть до заголовка хоста.
		/// </summary>
		protected virtual void RequestUserHandler(TrafInsp.IProxySess proxySess, TrafInsp.HTTPRequest request, 
			ref bool DataRequest, ref bool ClearRequest)
		{
		}

		/// <summary>Обработчик события получения заголовков ответа сервера.
		/// </summary>
		protected virtual void ResponseHeaderHandler(TrafInsp.IProxySess proxySess, 
			TrafInsp.HTTPRequest request, TrafInsp.HTTPResponse response,
			ref bool DataRequest, ref bool ClearRequest)
		{
		}

		/// <summary>Обработчик события прихода данных из сервера.
		/// </summary>
		protected virtual void ResponseDataHandler(TrafInsp.IProxySess proxySess, 
			TrafInsp.HTTPRequest request, TrafInsp.HTTPResponse response,
			TrafInsp.IPluginDataBuffer messageBody, ref bool ClearRequest)
		{
		}

		/// <summary>Обработчик события прихода данных из сервера, которые пишутся в кеш.
		/// </summary>
		protected virtual void ResponseCacheHandler(TrafInsp.IProxySess proxySess,
			TrafInsp.HTTPRequest request, TrafInsp.HTTPResponse response,
			TrafInsp.IPluginDataBuffer messageBody, ref bool ClearRequest)
		{
		}


		/// <summary>Обработчик события прихода или формирования запроса на выгрузку системы кеширования.
		/// </summary>
		protected virtual void ClearHandler(TrafInsp.IProxySess proxySess)
		{
		}
		#endregion	// Обработчики состояний приема данных
	}
}
