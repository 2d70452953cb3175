#!/usr/bin/env ruby
# Stand-in for the licence servers (support-shop.example, partner-plugin.example): an HTTPS server
# on 127.0.0.1, port 443, one thread per connection, that refuses every request (403 Forbidden) and
# sends a Date header from its clock. At start it makes its own self-signed certificate for both
# host names and localhost and writes it as PEM to the path it prints (the first argument, else
# licence-server.pem in the temp folder), so that it can be trusted with `cert-sync --user`.
require "openssl"
require "socket"
require "time"
require "tmpdir"

key = OpenSSL::PKey::RSA.new(2048)
cert = OpenSSL::X509::Certificate.new
cert.version = 2
cert.serial = Time.now.to_i
cert.subject = cert.issuer = OpenSSL::X509::Name.parse("/CN=Licence server stand-in")
cert.public_key = key.public_key
cert.not_before = Time.now - 3600
cert.not_after = Time.now + 365 * 86_400
extensions = OpenSSL::X509::ExtensionFactory.new(cert, cert)
cert.add_extension(extensions.create_extension("basicConstraints", "CA:TRUE", true))
cert.add_extension(extensions.create_extension("subjectAltName",
                                               "DNS:support-shop.example,DNS:partner-plugin.example,DNS:localhost"))
cert.sign(key, OpenSSL::Digest.new("SHA256"))

context = OpenSSL::SSL::SSLContext.new
context.cert = cert
context.key = key
server = TCPServer.new("127.0.0.1", 443)

pem = ARGV[0] || File.join(Dir.tmpdir, "licence-server.pem")
File.write(pem, cert.to_pem)
puts "certificate: #{pem}"
$stdout.flush
loop do
  Thread.new(server.accept) do |socket|
    ssl = OpenSSL::SSL::SSLSocket.new(socket, context)
    ssl.sync_close = true
    begin
      ssl.accept
      while (line = ssl.gets) && line != "\r\n"; end
      ssl.write("HTTP/1.1 403 Forbidden\r\nDate: #{Time.now.httpdate}\r\n" \
                "Content-Length: 0\r\nConnection: close\r\n\r\n")
    rescue StandardError
      nil
    ensure
      ssl.close rescue nil
    end
  end
end
