/*
 * Stand-in for the Java applications (edrewe, edlohn) that Java Web Start starts from a JNLP URL:
 * the product is the name of the JNLP file, the port is the URL's httpport. It writes
 * <home>/.<product>/<pid>.pid (hostname=, port=), answers GET /open?... on that port on this
 * machine only with 200 (shown in its window and appended to <pid>.requests beside the pid file),
 * any other path with 404, and shows a Frame titled with the product. Its main class is named
 * SunAwtFrame because on X11 a Java frame's WM_CLASS is its main class's name, and SunAwtFrame is
 * the class of a Java frame on Windows.
 */
import com.sun.net.httpserver.HttpServer;
import java.awt.Frame;
import java.awt.TextArea;
import java.awt.event.WindowAdapter;
import java.awt.event.WindowEvent;
import java.io.File;
import java.io.IOException;
import java.io.OutputStream;
import java.net.InetAddress;
import java.net.InetSocketAddress;
import java.net.URI;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.StandardOpenOption;
import java.util.regex.Matcher;
import java.util.regex.Pattern;

public class SunAwtFrame {
	public static void main(String[] args) throws IOException {
		String url = args.length > 0 ? args[0] : "";
		Matcher product = Pattern.compile("([^/?&=]+)\\.jnlp").matcher(url);
		Matcher port = Pattern.compile("[?&]httpport=(\\d+)").matcher(url);
		if (!product.find() || !port.find()) {
			System.err.println("No product (<name>.jnlp) or no httpport in the URL '" + url + "'");
			System.exit(1);
		}
		String home = System.getenv("HOME") != null ? System.getenv("HOME") : System.getProperty("user.home");
		File dir = new File(home, "." + product.group(1));
		dir.mkdirs();
		long pid = ProcessHandle.current().pid();
		File pidFile = new File(dir, pid + ".pid");
		File requests = new File(dir, pid + ".requests");
		TextArea shown = new TextArea();

		HttpServer server = HttpServer.create(
				new InetSocketAddress(InetAddress.getLoopbackAddress(), Integer.parseInt(port.group(1))), 0);
		server.createContext("/", exchange -> {
			URI uri = exchange.getRequestURI();
			boolean open = "GET".equals(exchange.getRequestMethod()) && "/open".equals(uri.getPath());
			byte[] body = (open ? "OK" : "Not found").getBytes(StandardCharsets.UTF_8);
			if (open) {
				Files.write(requests.toPath(), (uri + "\n").getBytes(StandardCharsets.UTF_8),
						StandardOpenOption.CREATE, StandardOpenOption.APPEND);
				shown.append(uri + "\n");
			}
			exchange.sendResponseHeaders(open ? 200 : 404, body.length);
			try (OutputStream out = exchange.getResponseBody()) {
				out.write(body);
			}
		});
		server.start();

		Runtime.getRuntime().addShutdownHook(new Thread(pidFile::delete));
		Files.write(pidFile.toPath(), ("hostname=" + InetAddress.getLoopbackAddress().getHostName()
				+ "\nport=" + port.group(1) + "\n").getBytes(StandardCharsets.UTF_8));

		Frame frame = new Frame(product.group(1));
		frame.add(shown);
		frame.setSize(480, 240);
		frame.addWindowListener(new WindowAdapter() {
			@Override
			public void windowClosing(WindowEvent e) {
				System.exit(0);
			}
		});
		frame.setVisible(true);
	}
}
