// Stand-in for the Java gateway that Manager.Java() runs (a server that commands other machines,
// not rebuilt here). It does only what src/Manager.cs relies on:
//   setup STATE SETUP_JSON OPERATOR_DIR  creates STATE and OPERATOR_DIR and issues OPERATOR_DIR/web-admin.password;
//   run-service STATE                    prints the ADMIN_READY state line, then runs until "stop" or the end of its input.
package com.bratarel.scadaops.kernel;

import java.io.BufferedReader;
import java.io.InputStreamReader;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Path;
import java.nio.file.Paths;
import java.security.SecureRandom;

public final class GatewayMain {
    public static void main(String[] args) throws Exception {
        switch (args.length > 1 ? args[0] : "") {
            case "setup":
                if (args.length != 4 || !Files.isRegularFile(Paths.get(args[2]))) usage();
                Files.createDirectories(Paths.get(args[1]));
                Path operator = Files.createDirectories(Paths.get(args[3]));
                byte[] secret = new byte[24];
                new SecureRandom().nextBytes(secret);
                StringBuilder password = new StringBuilder();
                for (byte b : secret) password.append(String.format("%02x", b));
                Files.write(operator.resolve("web-admin.password"), password.toString().getBytes(StandardCharsets.UTF_8));
                System.out.println("Setup complete; administrator password issued.");
                break;
            case "run-service":
                Files.createDirectories(Paths.get(args[1]));
                System.out.println("{\"state\":\"ADMIN_READY\"}");
                System.out.flush();
                BufferedReader input = new BufferedReader(new InputStreamReader(System.in, StandardCharsets.UTF_8));
                for (String line; (line = input.readLine()) != null && !line.trim().equals("stop"); ) { }
                System.out.println("{\"state\":\"STOPPED\"}");
                break;
            default:
                usage();
        }
    }

    private static void usage() {
        System.err.println("usage: setup STATE SETUP_JSON OPERATOR_DIR | run-service STATE");
        System.exit(2);
    }
}
