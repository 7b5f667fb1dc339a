#!/usr/bin/env bash
# The remote Linux server of the tests and the run: Debian's OpenSSH server on 127.0.0.1:2222 (and 40022, above 32767) for the user s3test
# (password s3test-pass), with example Apache, Nginx and Tomcat sites as plain files in that user's home.
# Everything is made anew on each call; the server keeps its state in /tmp/s3_sshd.
set -euo pipefail
user=s3test
home=/home/$user
id $user > /dev/null 2>&1 || useradd -m -s /bin/bash $user
echo "$user:s3test-pass" | chpasswd

pkill -f "sshd -f /tmp/s3_sshd/sshd_config" || true
rm -rf /tmp/s3_sshd && mkdir -p /tmp/s3_sshd /run/sshd
ssh-keygen -q -t rsa -b 2048 -N '' -f /tmp/s3_sshd/host_rsa_key
cat > /tmp/s3_sshd/sshd_config <<CONF
Port 2222
Port 40022
ListenAddress 127.0.0.1
HostKey /tmp/s3_sshd/host_rsa_key
PidFile /tmp/s3_sshd/sshd.pid
PasswordAuthentication yes
PubkeyAuthentication yes
PubkeyAcceptedAlgorithms +ssh-rsa
HostKeyAlgorithms +ssh-rsa
StrictModes no
UsePAM no
Subsystem sftp internal-sftp
CONF

rm -rf $home/.ssh $home/Pelrevo_AI $home/apache2 $home/nginx $home/tomcat9 $home/www $home/ssl $home/*.p12 $home/*.jks
mkdir -p $home/apache2 $home/nginx $home/tomcat9/conf $home/www/example $home/www/shop $home/ssl
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=old.example.com -keyout $home/ssl/old.key -out $home/ssl/old.crt 2> /dev/null
cp $home/ssl/old.crt $home/ssl/chain.crt
cp $home/ssl/old.crt $home/tomcat9/conf/api.crt
cp $home/ssl/old.key $home/tomcat9/conf/api.key
keytool -genkeypair -alias tomcat -keyalg RSA -dname CN=old.example.com -keystore $home/tomcat9/conf/keystore.jks \
    -storetype JKS -storepass changeit -keypass changeit -noprompt 2> /dev/null

cat > $home/apache2/apache2.conf <<CONF
<VirtualHost *:80>
    ServerName www.example.com
    DocumentRoot $home/www/example
</VirtualHost>

<VirtualHost *:443>
    ServerName www.example.com
    ServerAlias example.com
    DocumentRoot "$home/www/example"
    SSLEngine on
    SSLCertificateFile $home/ssl/example.crt
    SSLCertificateKeyFile $home/ssl/example.key
    SSLCertificateChainFile $home/ssl/chain.crt
</VirtualHost>
CONF

cat > $home/nginx/nginx.conf <<CONF
http {
    server {
        listen 443 ssl;
        server_name shop.example.com www.shop.example.com;
        root $home/www/shop;
        ssl_certificate $home/ssl/shop.crt;
        ssl_certificate_key $home/ssl/shop.key;
    }
    server {
        listen 443 ssl;
        server_name blog.example.com;
        server_name www.blog.example.com;
        root $home/www/shop;
    }
}
CONF

cat > $home/tomcat9/conf/server.xml <<CONF
<Server port="8005" shutdown="SHUTDOWN">
  <Service name="Catalina">
    <Connector port="8080" protocol="HTTP/1.1" redirectPort="8443" />
    <Connector port="8443" protocol="HTTP/1.1" SSLEnabled="true" keystoreFile="conf/keystore.jks" keystorePass="changeit" />
    <Connector port="8444" protocol="HTTP/1.1" SSLEnabled="true">
      <SSLHostConfig hostName="api.example.com">
        <Certificate certificateFile="conf/api.crt" certificateKeyFile="conf/api.key" />
      </SSLHostConfig>
    </Connector>
  </Service>
</Server>
CONF
chown -R $user:$user $home
/usr/sbin/sshd -f /tmp/s3_sshd/sshd_config
